/*
 * Declares access to service notes: lookup by id, lists filtered by client, status, date range and
 * prestador either whole or in pages, adding a note, and finding which prestadores of a given list
 * have notes. The lists take both a single prestadorId and a prestadoresPermitidos collection, so
 * a caller can narrow to one prestador and also restrict results to a permitted set.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface INotaFiscalRepository
{
    Task<NotaFiscalServico?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NotaFiscalServico>> ListarAsync(
        Guid? clienteId = null,
        StatusNota? status = null,
        DateOnly? de = null,
        DateOnly? ate = null,
        Guid? prestadorId = null,
        IReadOnlyCollection<Guid>? prestadoresPermitidos = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same filters as ListarAsync in the same order, preceded by the page request, so
    /// both calls can be built from one set of values.
    /// </summary>
    Task<PaginaResultado<NotaFiscalServico>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        Guid? clienteId = null,
        StatusNota? status = null,
        DateOnly? de = null,
        DateOnly? ate = null,
        Guid? prestadorId = null,
        IReadOnlyCollection<Guid>? prestadoresPermitidos = null,
        CancellationToken cancellationToken = default);

    Task AdicionarAsync(NotaFiscalServico nota, CancellationToken cancellationToken = default);

    /// <summary>Prestadores da lista que possuem ao menos uma nota registrada.</summary>
    Task<IReadOnlyCollection<Guid>> ListarPrestadorIdsComNotasAsync(
        IReadOnlyCollection<Guid> prestadorIds,
        CancellationToken cancellationToken = default);
}
