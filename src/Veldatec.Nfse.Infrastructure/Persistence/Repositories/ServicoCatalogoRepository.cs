using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação do repositório do catálogo de serviços (EF Core).</summary>
public class ServicoCatalogoRepository : IServicoCatalogoRepository
{
    private readonly AppDbContext _db;
    public ServicoCatalogoRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public Task<ServicoCatalogo?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.ServicosCatalogo.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <inheritdoc />
    public Task<ServicoCatalogo?> ObterPorCodigoAsync(string codigo, CancellationToken cancellationToken = default)
    {
        // Codes are stored trimmed, so the term is trimmed too.
        var c = codigo.Trim();
        return _db.ServicosCatalogo.FirstOrDefaultAsync(x => x.Codigo == c, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ServicoCatalogo>> ListarAsync(
        string? filtro = null,
        bool apenasAtivos = false,
        bool apenasFavoritos = false,
        CancellationToken cancellationToken = default)
        => await Consulta(filtro, apenasAtivos, apenasFavoritos).ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<ServicoCatalogo>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        string? filtro = null,
        bool apenasAtivos = false,
        bool apenasFavoritos = false,
        CancellationToken cancellationToken = default)
        => Consulta(filtro, apenasAtivos, apenasFavoritos).ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task AdicionarAsync(ServicoCatalogo servico, CancellationToken cancellationToken = default)
        => await _db.ServicosCatalogo.AddAsync(servico, cancellationToken);

    /// <inheritdoc />
    public Task RemoverAsync(IReadOnlyCollection<ServicoCatalogo> servicos, CancellationToken cancellationToken = default)
    {
        _db.ServicosCatalogo.RemoveRange(servicos);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by the full and paged listings. Tracked, because the national list import updates
    /// the listed services in place. Sorted by Ordem, then Codigo.
    /// </summary>
    private IQueryable<ServicoCatalogo> Consulta(string? filtro, bool apenasAtivos, bool apenasFavoritos)
    {
        IQueryable<ServicoCatalogo> q = _db.ServicosCatalogo.AsQueryable();
        // The flags combine, so both together list only active favourites.
        if (apenasAtivos) q = q.Where(x => x.Ativo);
        if (apenasFavoritos) q = q.Where(x => x.Favorito);
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The term matches the code or the description, ignoring case.
            var f = filtro.Trim().ToLower();
            q = q.Where(x => x.Codigo.ToLower().Contains(f) || x.Descricao.ToLower().Contains(f));
        }
        return q.OrderBy(x => x.Ordem).ThenBy(x => x.Codigo);
    }
}
