/*
 * Immutable record that gathers a fiscal note's client, DPS series and number, status, service
 * amounts, ISS values and replacement keys into one flat value.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// The last five parameters have defaults, so callers may leave them out. When omitted, the
/// replacement keys and provider name and CNPJ are null, and PrestadorId is Guid.Empty.
/// </summary>
public sealed record NotaFiscalDto(
    Guid Id,
    Guid ClienteId,
    string ClienteNome,
    string ClienteDocumento,
    string SerieDps,
    long NumeroDps,
    string? ChaveAcesso,
    StatusNota Status,
    DateOnly Competencia,
    DateTime? EmitidaEm,
    string Discriminacao,
    string CodigoServico,
    decimal ValorServico,
    decimal AliquotaIss,
    decimal ValorIss,
    string? CaminhoPdf,
    string? MensagemRetorno,
    string EmitidaPor,
    string? ChaveAcessoSubstituida = null,
    string? ChaveAcessoSubstituta = null,
    // Identificador do prestador emitente.
    Guid PrestadorId = default,
    string? PrestadorRazaoSocial = null,
    string? PrestadorCnpj = null);
