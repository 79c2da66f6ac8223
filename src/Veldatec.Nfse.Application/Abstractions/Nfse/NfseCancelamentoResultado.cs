/*
 * Cancellation outcome with IdentificadorEvento and MensagemErro strings; UsouMock is false unless
 * a caller sets it.
 */
namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public sealed record NfseCancelamentoResultado(
    bool Sucesso,
    string IdentificadorEvento,
    string MensagemErro,
    bool UsouMock = false);
