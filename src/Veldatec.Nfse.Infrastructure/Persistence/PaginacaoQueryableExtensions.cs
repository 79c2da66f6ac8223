using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Common;

namespace Veldatec.Nfse.Infrastructure.Persistence;

public static class PaginacaoQueryableExtensions
{
    /// <summary>
    /// Counts the whole filtered query, then reads only the requested page of it in the query's
    /// own order.
    /// </summary>
    public static async Task<PaginaResultado<T>> ToPaginaAsync<T>(
        this IQueryable<T> query, PaginacaoRequest paginacao, CancellationToken cancellationToken = default)
    {
        var total = await query.CountAsync(cancellationToken);
        var itens = await query
            .Skip((paginacao.Pagina - 1) * paginacao.Tamanho)
            .Take(paginacao.Tamanho)
            .ToListAsync(cancellationToken);
        return new PaginaResultado<T>(itens, total, paginacao.Pagina, paginacao.Tamanho);
    }
}
