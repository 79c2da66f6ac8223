using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação dos vínculos usuário/prestador (EF Core).</summary>
public class UsuarioPrestadorRepository : IUsuarioPrestadorRepository
{
    private readonly AppDbContext _db;
    public UsuarioPrestadorRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public async Task<IReadOnlyList<Guid>> ListarPrestadorIdsAsync(Guid usuarioId, CancellationToken cancellationToken = default)
        => await _db.UsuarioPrestadores.AsNoTracking()
            .Where(x => x.UsuarioId == usuarioId)
            .Select(x => x.PrestadorId)
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public async Task SubstituirAsync(Guid usuarioId, IReadOnlyCollection<Guid> prestadorIds, CancellationToken cancellationToken = default)
    {
        // Links outside the new set are removed and missing ones added; links kept are left as they
        // are, so they keep their ids and audit history.
        var atuais = await _db.UsuarioPrestadores.Where(x => x.UsuarioId == usuarioId).ToListAsync(cancellationToken);
        _db.UsuarioPrestadores.RemoveRange(atuais.Where(x => !prestadorIds.Contains(x.PrestadorId)));
        foreach (var prestadorId in prestadorIds.Distinct().Where(id => atuais.All(x => x.PrestadorId != id)))
            await _db.UsuarioPrestadores.AddAsync(new UsuarioPrestador(usuarioId, prestadorId), cancellationToken);
    }

    /// <inheritdoc />
    public async Task GarantirVinculoAsync(Guid usuarioId, Guid prestadorId, CancellationToken cancellationToken = default)
    {
        var existe = await _db.UsuarioPrestadores
            .AnyAsync(x => x.UsuarioId == usuarioId && x.PrestadorId == prestadorId, cancellationToken);
        if (!existe)
            await _db.UsuarioPrestadores.AddAsync(new UsuarioPrestador(usuarioId, prestadorId), cancellationToken);
    }
}
