/*
 * Immutable record holding a provider's identity, address, tax regime, DPS numbering, environment
 * and certificate data, plus a display label.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// As a positional record, its equality compares every listed value.
/// </summary>
public sealed record PrestadorConfigDto(
    Guid Id,
    string Cnpj,
    string InscricaoMunicipal,
    string RazaoSocial,
    string Telefone,
    string Email,
    string Logradouro,
    string Numero,
    string Complemento,
    string Bairro,
    string Municipio,
    string Uf,
    string CodigoMunicipioIbge,
    string Cep,
    bool OptanteSimplesNacional,
    string RegimeApuracaoSn,
    string SerieDps,
    long ProximoNumeroDps,
    AmbienteNfse Ambiente,
    string CaminhoCertificado,
    string CertificadoNomeArquivo,
    DateTime? CertificadoValidoAte,
    string CertificadoSubject,
    bool PossuiCertificado,
    bool UsarGatewayMock,
    bool Ativo,
    bool PossuiNotasEmitidas)
{
    /// <summary>
    /// Recomputed on each read, so RazaoSocial "Acme" and Cnpj "123" yield "Acme — 123".
    /// </summary>
    public string Rotulo => $"{RazaoSocial} — {Cnpj}";
}
