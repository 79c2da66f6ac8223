using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Payload canônico do certificado de licença. Tudo o que afeta o funcionamento do
/// sistema (validade, plano, número de operadores licenciados etc.) tem que estar aqui
/// E entrar na assinatura — assim o cliente não consegue alterar campo fora da lista
/// extraindo a chave do instalador.
/// </summary>
public sealed record LicensePayload(
    int Versao,
    string Titular,
    string Cnpj,
    DateOnly EmitidaEm,
    DateOnly ValidaAte,
    string Id,
    LicensePlano Plano = LicensePlano.Starter,
    int QuantidadeOperadores = 1,
    int QuantidadePrestadores = 2);

/// <summary>
/// Status que a UI consome para decidir, em qualquer tela, se o sistema pode ser usado.
/// </summary>
public sealed record LicenseStatusDto(
    LicenseSituacao Situacao,
    string Mensagem,
    string? Titular,
    string? Cnpj,
    DateOnly? ValidaAte,
    int? DiasRestantes,
    bool PodeAtivar,
    string? NomePlano = null,
    int QuantidadeOperadores = 1,
    int QuantidadePrestadores = 0)
{
    /// <summary>
    /// A running trial counts as usable, so screens stay enabled during the evaluation period. Any
    /// other situation, including enum members added later, reads as not valid.
    /// </summary>
    public bool EstaValida => Situacao is LicenseSituacao.Valida or LicenseSituacao.Trial;
}

/// <summary>
/// Carries only the key text. This record checks neither its format nor whether it is empty.
/// </summary>
public sealed record AtivarLicenseRequest(string Chave);
