/*
 * Declares read-only queries over audit events, filtered by optional entity name, entity id and
 * UTC date range, either capped by a limit or split into pages, plus a list of entity names.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IAuditoriaRepository
{
    Task<IReadOnlyList<AuditoriaEvento>> ListarAsync(
        string? entidade,
        Guid? entidadeId,
        DateTime? deUtc,
        DateTime? ateUtc,
        int limite,
        CancellationToken cancellationToken = default);

    Task<PaginaResultado<AuditoriaEvento>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        string? entidade,
        Guid? entidadeId,
        DateTime? deUtc,
        DateTime? ateUtc,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListarEntidadesAsync(CancellationToken cancellationToken = default);
}
