/*
 * Rate lookup result for a municipality and service; Aliquota may be null.
 */
namespace Veldatec.Nfse.Application.DTOs;

public sealed record ConsultaAliquotaDto(
    string CodigoMunicipioIbge,
    string CodigoServico,
    decimal? Aliquota,
    string Fonte,
    string? Mensagem);
