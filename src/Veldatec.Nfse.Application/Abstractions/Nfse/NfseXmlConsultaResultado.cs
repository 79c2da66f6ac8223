/*
 * Immutable outcome pairing a success flag with an XML string and an error string.
 */
namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record NfseXmlConsultaResultado(bool Sucesso, string Xml, string Erro);
