namespace Veldatec.Nfse.Application.Common;

/// <summary>Padroes de tamanho de pagina.</summary>
public static class Paginacao
{
    /// <summary>
    /// Default page of 12; requested sizes are meant to fall between 1 and 100.
    /// </summary>
    public const int TamanhoPadrao = 12;
    public const int TamanhoMinimo = 1;
    public const int TamanhoMaximo = 100;
}
