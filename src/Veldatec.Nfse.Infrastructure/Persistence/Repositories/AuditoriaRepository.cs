/*
 * Reads audit events through EF Core without change tracking. Consulta builds one filtered query,
 * newest first. ListarAsync caps that query at a clamped count, and ListarPaginadoAsync hands the
 * same query to ToPaginaAsync. ListarEntidadesAsync returns each distinct entity name once, in
 * ascending order.
 */
using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Consulta read-only da trilha de auditoria.</summary>
public class AuditoriaRepository : IAuditoriaRepository
{
    private readonly AppDbContext _db;
    public AuditoriaRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditoriaEvento>> ListarAsync(
        string? entidade, Guid? entidadeId, DateTime? deUtc, DateTime? ateUtc,
        int limite, CancellationToken cancellationToken = default)
    {
        // The limit is forced into 1..1000: 0 or -5 becomes 1 and 5000 becomes 1000, so a caller
        // can never ask for an empty or unbounded read.
        var take = Math.Clamp(limite, 1, 1000);
        return await Consulta(entidade, entidadeId, deUtc, ateUtc)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<AuditoriaEvento>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        string? entidade, Guid? entidadeId, DateTime? deUtc, DateTime? ateUtc,
        CancellationToken cancellationToken = default)
        => Consulta(entidade, entidadeId, deUtc, ateUtc).ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListarEntidadesAsync(CancellationToken cancellationToken = default)
        => await _db.AuditoriaEventos.AsNoTracking()
            .Select(x => x.Entidade).Distinct().OrderBy(x => x)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Each filter is added only when its argument is present, and both date bounds are inclusive.
    /// Guid.Empty counts as no entity id filter, the same as null, and a blank or whitespace
    /// entidade is ignored too.
    /// </summary>
    private IQueryable<AuditoriaEvento> Consulta(string? entidade, Guid? entidadeId, DateTime? deUtc, DateTime? ateUtc)
    {
        IQueryable<AuditoriaEvento> q = _db.AuditoriaEventos.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(entidade)) q = q.Where(x => x.Entidade == entidade);
        if (entidadeId.HasValue && entidadeId.Value != Guid.Empty)
            q = q.Where(x => x.EntidadeId == entidadeId.Value);
        if (deUtc.HasValue) q = q.Where(x => x.OcorridoEm >= deUtc.Value);
        if (ateUtc.HasValue) q = q.Where(x => x.OcorridoEm <= ateUtc.Value);
        return q.OrderByDescending(x => x.OcorridoEm);
    }
}
