/*
 * Declares user access: lookup by id or login, a full list, a paged list, and adding a user.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IUsuarioRepository
{
    Task<Usuario?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Usuario?> ObterPorLoginAsync(string login, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Usuario>> ListarAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The paged list can leave out one login through excluirLogin, which the full list cannot do.
    /// </summary>
    Task<PaginaResultado<Usuario>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        string? excluirLogin = null,
        CancellationToken cancellationToken = default);
    Task AdicionarAsync(Usuario usuario, CancellationToken cancellationToken = default);
}
