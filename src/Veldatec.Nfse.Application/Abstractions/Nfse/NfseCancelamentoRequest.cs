/*
 * Positional record holding cancellation input; PrestadorId defaults to null, so callers may omit
 * it, and UsarGatewayMock is a plain flag.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record NfseCancelamentoRequest(
    string ChaveAcesso,
    string AutorDocumento,
    MotivoCancelamentoNfse Motivo,
    string Justificativa,
    AmbienteNfse Ambiente,
    bool UsarGatewayMock,
    Guid? PrestadorId = null);
