/*
 * Emission outcome bundling ChaveAcesso, both XML strings and PdfBytes; UsouMock is false unless a
 * caller sets it.
 */
namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record NfseEmissaoResultado(
    bool Sucesso,
    string ChaveAcesso,
    string XmlNfse,
    string XmlDpsEnviado,
    byte[] PdfBytes,
    string MensagemErro,
    bool UsouMock = false);
