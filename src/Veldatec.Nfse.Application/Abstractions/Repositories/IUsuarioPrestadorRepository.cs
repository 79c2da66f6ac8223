/*
 * Manages user-to-prestador links: lists a user's prestador ids, replaces the whole set, and
 * ensures one link exists.
 */
namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IUsuarioPrestadorRepository
{
    Task<IReadOnlyList<Guid>> ListarPrestadorIdsAsync(Guid usuarioId, CancellationToken cancellationToken = default);
    Task SubstituirAsync(Guid usuarioId, IReadOnlyCollection<Guid> prestadorIds, CancellationToken cancellationToken = default);
    Task GarantirVinculoAsync(Guid usuarioId, Guid prestadorId, CancellationToken cancellationToken = default);
}
