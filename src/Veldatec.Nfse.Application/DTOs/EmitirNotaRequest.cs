using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Pedido de emissão de NFS-e.
/// </summary>
/// <remarks>
/// <para>
/// Os campos de substituição (<see cref="NotaOriginalId"/>, <see cref="MotivoSubstituicao"/>,
/// <see cref="JustificativaSubstituicao"/>) são todos opcionais:
/// <list type="bullet">
///   <item>Em emissão normal (sem substituição), passar <c>null</c> em todos.</item>
///   <item>Em emissão de substituição, passar <c>NotaOriginalId</c> e <c>MotivoSubstituicao</c>.</item>
/// </list>
/// </para>
/// </remarks>
public sealed record EmitirNotaRequest(
    Guid ClienteId,
    DateOnly Competencia,
    string Discriminacao,
    string CodigoServico,
    decimal ValorServico,
    decimal AliquotaIss,
    string? CodigoNbs = null,
    Guid? NotaOriginalId = null,
    MotivoSubstituicaoNfse? MotivoSubstituicao = null,
    string? JustificativaSubstituicao = null,
    Guid? PrestadorId = null);
