/*
 * Declares access to prestador configurations: fetching one without an id or by id, listing
 * optionally limited to given ids and to active ones, whole or in pages, and adding a
 * configuration.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IPrestadorConfigRepository
{
    /// <summary>
    /// Unlike ObterPorIdAsync it takes no id; the nullable result covers the case where no
    /// configuration is found.
    /// </summary>
    Task<PrestadorConfig?> ObterAsync(CancellationToken cancellationToken = default);
    Task<PrestadorConfig?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrestadorConfig>> ListarAsync(
        IReadOnlyCollection<Guid>? apenasIds = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default);
    Task<PaginaResultado<PrestadorConfig>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        IReadOnlyCollection<Guid>? apenasIds = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default);
    Task AdicionarAsync(PrestadorConfig config, CancellationToken cancellationToken = default);
}
