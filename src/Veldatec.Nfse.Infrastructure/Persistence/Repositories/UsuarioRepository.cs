using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação do repositório de usuários (EF Core).</summary>
public class UsuarioRepository : IUsuarioRepository
{
    private readonly AppDbContext _db;
    public UsuarioRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public Task<Usuario?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.Usuarios.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <inheritdoc />
    public Task<Usuario?> ObterPorLoginAsync(string login, CancellationToken cancellationToken = default)
    {
        // Logins are stored trimmed and lower-cased, so the term is normalised the same way.
        var normalizado = login.Trim().ToLowerInvariant();
        return _db.Usuarios.FirstOrDefaultAsync(x => x.Login == normalizado, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Usuario>> ListarAsync(CancellationToken cancellationToken = default)
        => await Consulta(null).ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<Usuario>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        string? excluirLogin = null,
        CancellationToken cancellationToken = default)
        => Consulta(excluirLogin).ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task AdicionarAsync(Usuario usuario, CancellationToken cancellationToken = default)
        => await _db.Usuarios.AddAsync(usuario, cancellationToken);

    /// <summary>
    /// Shared by the full and paged listings, read without tracking since listed users are never
    /// saved back; sorted by Nome.
    /// </summary>
    private IQueryable<Usuario> Consulta(string? excluirLogin)
    {
        IQueryable<Usuario> q = _db.Usuarios.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(excluirLogin))
        {
            var excluir = excluirLogin.Trim().ToLowerInvariant();
            q = q.Where(x => x.Login != excluir);
        }
        return q.OrderBy(x => x.Nome);
    }
}
