using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Every criterion may be null. De and Ate carry dates without a time of day.
/// </summary>
public sealed record FiltroNotasRequest(
    Guid? ClienteId,
    StatusNota? Status,
    DateOnly? De,
    DateOnly? Ate,
    // Permite filtrar por um prestador específico.
    Guid? PrestadorId = null);
