namespace Veldatec.Nfse.Application.Common;

/// <summary>
/// One page of a listing plus the total count, with what the paging bar shows.
/// </summary>
public sealed record PaginaResultado<T>(IReadOnlyList<T> Itens, int Total, int Pagina, int Tamanho)
{
    /// <summary>At least 1, so an empty listing still reads as page 1 of 1.</summary>
    public int TotalPaginas => Math.Max(1, (Total + Tamanho - 1) / Tamanho);
    public bool TemAnterior => Pagina > 1;
    public bool TemProxima => Pagina < TotalPaginas;

    /// <summary>Ex.: "13–24 de 30" na página 2 de 12 itens.</summary>
    public string Rotulo => Total == 0
        ? "Nenhum registro"
        : $"{(Pagina - 1) * Tamanho + 1}–{(Pagina - 1) * Tamanho + Itens.Count} de {Total}";

    public PaginaResultado<TDestino> Map<TDestino>(Func<T, TDestino> mapear) =>
        new(Itens.Select(mapear).ToList(), Total, Pagina, Tamanho);

    public static PaginaResultado<T> Vazia(PaginacaoRequest paginacao) =>
        new(Array.Empty<T>(), 0, paginacao.Pagina, paginacao.Tamanho);
}
