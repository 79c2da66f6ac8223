/*
 * Holds, as one immutable value, the inputs for issuing one service invoice: series and number,
 * dates, environment, provider and taker details, service codes and amounts.
 */
using System;

namespace Veldatec.Nfse.Application.Abstractions.Nfse;

/// <summary>
/// Positional record, so instances compare by value. The last four parameters default to null and
/// may be omitted. Nothing here validates fields or ties ValorIss to ValorServico and AliquotaIss;
/// values are kept as given.
/// </summary>
public sealed record NfseEmissaoRequest(
    string SerieDps,
    long NumeroDps,
    DateOnly Competencia,
    DateTimeOffset EmitidaEm,
    Veldatec.Nfse.Domain.Enums.AmbienteNfse Ambiente,
    bool UsarGatewayMock,
    string PrestadorCnpj,
    string? PrestadorIm,
    string PrestadorRazao,
    string? PrestadorEmail,
    string? PrestadorTelefone,
    bool OptanteSimplesNacional,
    string? CodigoMunicipioIbge,
    string? PrestadorLogradouro,
    string? PrestadorNumero,
    string? PrestadorComplemento,
    string? PrestadorBairro,
    string? PrestadorCep,
    string? TomadorDocumento,
    string? TomadorNome,
    string? TomadorEmail,
    string? TomadorTelefone,
    string? TomadorLogradouro,
    string? TomadorNumero,
    string? TomadorComplemento,
    string? TomadorBairro,
    string? TomadorCep,
    string? TomadorCodigoMunicipioIbge,
    string CodigoServico,
    string? CodigoNbs,
    string Discriminacao,
    decimal ValorServico,
    decimal? AliquotaIss,
    decimal ValorIss,
    string? ChaveAcessoSubstituida = null,
    Veldatec.Nfse.Domain.Enums.MotivoSubstituicaoNfse? MotivoSubstituicao = null,
    string? JustificativaSubstituicao = null,
    Guid? PrestadorId = null);
