/*
 * Immutable records for filtering audit queries and reporting per-field changes.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Every filter is optional and may be left null; Limite defaults to 300 when omitted.
/// </summary>
public sealed record FiltroAuditoriaRequest(
    string? Entidade = null,
    Guid? EntidadeId = null,
    DateTime? De = null,
    DateTime? Ate = null,
    int Limite = 300);

public sealed record AuditoriaAlteracaoDto(string Campo, string? Antes, string? Depois);
