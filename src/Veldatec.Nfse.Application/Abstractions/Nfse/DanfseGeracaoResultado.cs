namespace Veldatec.Nfse.Application.Abstractions.Nfse;

/// <summary>
/// PdfBytes is set on success, Erro on failure.
/// </summary>
public sealed record DanfseGeracaoResultado(bool Sucesso, byte[]? PdfBytes, string? Erro)
{
    public static DanfseGeracaoResultado Ok(byte[] pdfBytes) => new(true, pdfBytes, null);
    public static DanfseGeracaoResultado Falha(string erro) => new(false, null, erro);
}
