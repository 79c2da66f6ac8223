/*
 * Declares client access: lookup by id or by document, listing with an optional text filter and
 * active-only flag either whole or in pages, and adding a client; both lookups return null when
 * nothing matches.
 */
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Abstractions.Repositories;

public interface IClienteRepository
{
    Task<Cliente?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Cliente?> ObterPorDocumentoAsync(string documento, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Cliente>> ListarAsync(string? filtro = null, bool apenasAtivos = false, CancellationToken cancellationToken = default);
    Task<PaginaResultado<Cliente>> ListarPaginadoAsync(
        PaginacaoRequest paginacao,
        string? filtro = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default);
    Task AdicionarAsync(Cliente cliente, CancellationToken cancellationToken = default);
}
