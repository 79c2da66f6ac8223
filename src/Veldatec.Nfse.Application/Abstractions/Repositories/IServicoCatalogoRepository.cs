/*
 * Declares access to the service catalog: lookup by id or by code, listing with an optional text
 * filter and active-only and favourites-only flags, whole or in pages, adding one service and
 * removing several.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IServicoCatalogoRepository
{
    Task<ServicoCatalogo?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ServicoCatalogo?> ObterPorCodigoAsync(string codigo, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ServicoCatalogo>> ListarAsync(
        string? filtro = null,
        bool apenasAtivos = false,
        bool apenasFavoritos = false,
        CancellationToken cancellationToken = default);
    Task<PaginaResultado<ServicoCatalogo>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        string? filtro = null,
        bool apenasAtivos = false,
        bool apenasFavoritos = false,
        CancellationToken cancellationToken = default);
    Task AdicionarAsync(ServicoCatalogo servico, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes a batch in one call and takes the entities themselves, not their ids, so callers
    /// load them first.
    /// </summary>
    Task RemoverAsync(IReadOnlyCollection<ServicoCatalogo> servicos, CancellationToken cancellationToken = default);
}
