/*
 * Declares the NFS-e gateway: issuing and cancelling notes, downloading the DANFSe PDF and the XML
 * by access key, and looking up a municipal rate by IBGE code, service code and competence date.
 * The download, XML and rate calls take an optional prestadorId after the cancellation token, so a
 * caller passing it must also pass a token or use a named argument.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public interface INfseGateway
{
    Task<NfseEmissaoResultado> EmitirAsync(NfseEmissaoRequest request, CancellationToken cancellationToken = default);

    Task<NfsePdfResultado> BaixarDanfseAsync(
        string chaveAcesso,
        CancellationToken cancellationToken = default,
        Guid? prestadorId = null);

    Task<NfseXmlConsultaResultado> ConsultarXmlNfseAsync(
        string chaveAcesso,
        CancellationToken cancellationToken = default,
        Guid? prestadorId = null);

    /// <summary>Consulta alíquota municipal.</summary>
    Task<ConsultaAliquotaGatewayResultado> ConsultarAliquotaAsync(
        string codigoMunicipioIbge,
        string codigoServico,
        DateOnly competencia,
        CancellationToken cancellationToken = default,
        Guid? prestadorId = null);

    Task<NfseCancelamentoResultado> CancelarAsync(NfseCancelamentoRequest request, CancellationToken cancellationToken = default);
}
