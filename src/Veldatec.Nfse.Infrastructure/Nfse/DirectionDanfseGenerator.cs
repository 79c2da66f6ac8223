/*
 * Turns NFS-e XML into a DANFSe PDF through the library's DanfeService and reports each outcome as
 * a DanfseGeracaoResultado instead of throwing. The XML is normalized first, and the environment
 * flag is mapped to the library's enum. An empty PDF or any exception becomes a failure with a
 * readable message.
 */
using System;
using System.Linq;
using Direction.NFSe.Danfe;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Infrastructure.Nfse.Internal;

namespace Veldatec.Nfse.Infrastructure.Nfse;

/// <summary>
/// Gerador de DANFSe local baseado na biblioteca Direction.NFSe.
/// </summary>
public sealed class DirectionDanfseGenerator : IDanfseGenerator
{
    private readonly IAppErrorLogger _logger;
    private readonly Lazy<DanfeService> _service;

    public DirectionDanfseGenerator(IAppErrorLogger logger)
    {
        _logger = logger;
        // Lazy defers building the service and its asset options until the first Gerar call.
        // Because Value is read inside the try, an error while building it is logged and returned
        // as a failure.
        _service = new Lazy<DanfeService>(() => new DanfeService(DanfseAssetLocator.CriarOptions(), null));
    }

    public DanfseGeracaoResultado Gerar(string xmlNfse, AmbienteNfse ambiente, bool cancelada = false)
    {
        var xml = NfseXmlNormalizer.Normalizar(xmlNfse);
        if (string.IsNullOrWhiteSpace(xml)) return DanfseGeracaoResultado.Falha("XML da NFSe não informado.");

        try
        {
            var environment = ambiente == AmbienteNfse.Homologacao
                ? DanfeEnvironment.Homologation
                : DanfeEnvironment.Production;

            var result = _service.Value.Generate(xml, environment, cancelada);
            if (result.PdfBytes != null && result.PdfBytes.Length > 0)
                return DanfseGeracaoResultado.Ok(result.PdfBytes);

            // Example: warnings "A" and "B" give the message "Gerador local retornou PDF vazio. A
            // | B".
            var warnings = result.Warnings is { Count: > 0 }
                ? string.Join(" | ", result.Warnings.Select(w => w.Message))
                : null;
            return DanfseGeracaoResultado.Falha(string.IsNullOrWhiteSpace(warnings)
                ? "Gerador local retornou PDF vazio."
                : "Gerador local retornou PDF vazio. " + warnings);
        }
        catch (Exception ex)
        {
            _logger.Log(ex, "Danfse.Local.Generate");
            return DanfseGeracaoResultado.Falha("Falha ao gerar DANFSe localmente: " + ex.Message);
        }
    }
}
