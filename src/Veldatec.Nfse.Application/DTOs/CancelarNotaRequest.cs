/*
 * Immutable request that carries a note's id, its cancellation reason and an optional
 * justification.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

public sealed record CancelarNotaRequest(
    Guid NotaId,
    MotivoCancelamentoNfse Motivo,
    string? Justificativa);
