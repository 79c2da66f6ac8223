/*
 * Decides whether a provider needs its A1 certificate and whether the configured file exists on
 * disk, and builds the Portuguese message shown when the certificate is unavailable.
 */
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.Common;

/// <summary>
/// Helpers para validação do certificado A1 configurado no prestador.
/// </summary>
internal static class CertificadoPrestadorHelper
{
    /// <summary>
    /// Null, empty or whitespace paths return false before any disk check.
    /// </summary>
    public static bool ArquivoDisponivel(string? caminho) =>
        !string.IsNullOrWhiteSpace(caminho) && File.Exists(caminho);

    /// <summary>
    /// Providers set to use the mock gateway need no certificate.
    /// </summary>
    public static bool RequerCertificado(PrestadorConfig prestador) =>
        !prestador.UsarGatewayMock;

    public static string MensagemIndisponivel(PrestadorConfig prestador)
    {
        // A blank path means nothing was imported; any other path gets the reimport message.
        if (string.IsNullOrWhiteSpace(prestador.CaminhoCertificado))
        {
            return
                $"Certificado A1 não importado para \"{prestador.RazaoSocial}\". " +
                "Vá em Prestadores, selecione o prestador e importe o .pfx.";
        }

        return
            $"Arquivo do certificado A1 não encontrado para \"{prestador.RazaoSocial}\". " +
            $"Reimporte o .pfx em Prestadores (o arquivo pode ter sido removido ao limpar dados locais).";
    }
}
