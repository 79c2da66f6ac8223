/*
 * Immutable outcome pairing a success flag with PDF bytes and an error string.
 */
namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record NfsePdfResultado(bool Sucesso, byte[] Bytes, string Erro);
