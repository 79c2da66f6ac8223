/*
 * Reads and adds NFS-e notes through EF Core. Queries load the Cliente, EmitidaPorUsuario and
 * Prestador navigations with each note. The two list methods share Consulta, which narrows by
 * client, status, date range, provider and an allowed-provider set, and orders newest first by
 * issue date, falling back to creation date. ListarPrestadorIdsComNotasAsync reports which of the
 * given providers have any note.
 */
using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação do repositório de NFS-e (EF Core).</summary>
public class NotaFiscalRepository : INotaFiscalRepository
{
    private readonly AppDbContext _db;
    public NotaFiscalRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public Task<NotaFiscalServico?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.NotasFiscais
            .Include(x => x.Cliente)
            .Include(x => x.EmitidaPorUsuario)
            .Include(x => x.Prestador)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<NotaFiscalServico>> ListarAsync(
        Guid? clienteId = null,
        StatusNota? status = null,
        DateOnly? de = null,
        DateOnly? ate = null,
        Guid? prestadorId = null,
        IReadOnlyCollection<Guid>? prestadoresPermitidos = null,
        CancellationToken cancellationToken = default)
        => await Consulta(clienteId, status, de, ate, prestadorId, prestadoresPermitidos)
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<NotaFiscalServico>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        Guid? clienteId = null,
        StatusNota? status = null,
        DateOnly? de = null,
        DateOnly? ate = null,
        Guid? prestadorId = null,
        IReadOnlyCollection<Guid>? prestadoresPermitidos = null,
        CancellationToken cancellationToken = default)
        => Consulta(clienteId, status, de, ate, prestadorId, prestadoresPermitidos)
            .ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task AdicionarAsync(NotaFiscalServico nota, CancellationToken cancellationToken = default)
        => await _db.NotasFiscais.AddAsync(nota, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Guid>> ListarPrestadorIdsComNotasAsync(
        IReadOnlyCollection<Guid> prestadorIds,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns at once without a database round trip. Otherwise the result is
        // the subset of the given ids that appear on at least one note, each listed once.
        if (prestadorIds.Count == 0) return Array.Empty<Guid>();
        return await _db.NotasFiscais
            .Where(x => prestadorIds.Contains(x.PrestadorId))
            .Select(x => x.PrestadorId)
            .Distinct()
            .ToListAsync(cancellationToken);
    }

    private IQueryable<NotaFiscalServico> Consulta(
        Guid? clienteId, StatusNota? status, DateOnly? de, DateOnly? ate,
        Guid? prestadorId = null, IReadOnlyCollection<Guid>? prestadoresPermitidos = null)
    {
        IQueryable<NotaFiscalServico> q = _db.NotasFiscais
            .Include(x => x.Cliente)
            .Include(x => x.EmitidaPorUsuario)
            .Include(x => x.Prestador);

        if (clienteId.HasValue) q = q.Where(x => x.ClienteId == clienteId);
        if (status.HasValue) q = q.Where(x => x.Status == status);
        // Because && binds tighter than ||, this reads as (effective date in range) ||
        // (Competencia in range). A note therefore matches if either its issue date (or its
        // creation date when it was never issued) or its Competencia falls between the bounds. A
        // missing bound becomes DateOnly.MinValue or MaxValue, so giving only de leaves the range
        // open above.
        if (de.HasValue || ate.HasValue)
        {
            // inicio is 00:00 of de and fim is the last tick of ate, so a note issued at 23:59:59
            // on the ate day is kept. Both are UTC like the stored dates, which Npgsql requires.
            var inicio = (de ?? DateOnly.MinValue).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            var fim = (ate ?? DateOnly.MaxValue).ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
            q = q.Where(x => (x.EmitidaEm ?? x.CriadoEm) >= inicio
                          && (x.EmitidaEm ?? x.CriadoEm) <= fim
                          || (x.Competencia >= (de ?? DateOnly.MinValue) && x.Competencia <= (ate ?? DateOnly.MaxValue)));
        }
        if (prestadorId.HasValue) q = q.Where(x => x.PrestadorId == prestadorId);
        // Null means no restriction, but a non-null empty collection matches no note, so an
        // allowed set with no ids returns nothing.
        if (prestadoresPermitidos is not null)
            q = q.Where(x => prestadoresPermitidos.Contains(x.PrestadorId));

        // Sorting uses the same issue-or-creation date as the range filter, so notes that were
        // never issued are placed by their creation time.
        return q.OrderByDescending(x => x.EmitidaEm ?? x.CriadoEm);
    }
}
