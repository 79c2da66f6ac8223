/*
 * Immutable lookup result where Aliquota is a nullable decimal, so a result can carry no rate.
 */
namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record ConsultaAliquotaGatewayResultado(
    bool Sucesso,
    decimal? Aliquota,
    string Fonte,
    string Mensagem);
