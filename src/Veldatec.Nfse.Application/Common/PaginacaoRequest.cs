namespace Veldatec.Nfse.Application.Common;

/// <summary>
/// Page numbers start at 1; the size is kept between Paginacao.TamanhoMinimo and TamanhoMaximo.
/// </summary>
public sealed record PaginacaoRequest
{
    public PaginacaoRequest(int pagina = 1, int tamanho = Paginacao.TamanhoPadrao)
    {
        Pagina = Math.Max(1, pagina);
        Tamanho = Math.Clamp(tamanho, Paginacao.TamanhoMinimo, Paginacao.TamanhoMaximo);
    }

    public int Pagina { get; }
    public int Tamanho { get; }
}
