/*
 * Immutable record carrying a provider's registration, contact, address, tax-regime, DPS series
 * and environment settings as one request.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Id, Ativo and ProximoNumeroDps may be omitted, defaulting to null, true and 1.
/// </summary>
public sealed record AtualizarPrestadorRequest(
    string Cnpj,
    string? InscricaoMunicipal,
    string RazaoSocial,
    string? Telefone,
    string? Email,
    string Logradouro,
    string Numero,
    string? Complemento,
    string Bairro,
    string Municipio,
    string Uf,
    string? CodigoMunicipioIbge,
    string Cep,
    bool OptanteSimplesNacional,
    string? RegimeApuracaoSn,
    string SerieDps,
    AmbienteNfse Ambiente,
    bool UsarGatewayMock,
    Guid? Id = null,
    bool Ativo = true,
    long ProximoNumeroDps = 1);
