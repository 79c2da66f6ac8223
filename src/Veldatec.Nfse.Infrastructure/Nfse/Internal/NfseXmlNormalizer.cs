/*
 * Turns NFS-e content into XML text and tests whether text looks like an NFS-e.
 */
namespace Veldatec.Nfse.Infrastructure.Nfse.Internal;

internal static class NfseXmlNormalizer
{
    public static string? Normalizar(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        string bruto = xml.Trim();

        if (bruto.StartsWith('<') || bruto.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            return bruto;

        try
        {
            // Anything not starting with '<' goes to DescomprimirGzipBase64; if that throws, the
            // trimmed input comes back unchanged.
            return DpsSubstituicaoXml.DescomprimirGzipBase64(bruto);
        }
        catch
        {
            return bruto;
        }
    }

    public static bool PareceXmlNfse(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return false;

        // A heuristic: a case-insensitive substring match on any of three markers, with no XML
        // parsing.
        string? normalizado = Normalizar(xml);
        return !string.IsNullOrWhiteSpace(normalizado)
               && (normalizado.Contains("<NFSe", StringComparison.OrdinalIgnoreCase)
                   || normalizado.Contains("infNFSe", StringComparison.OrdinalIgnoreCase)
                   || normalizado.Contains("sped.fazenda.gov.br/nfse", StringComparison.OrdinalIgnoreCase));
    }
}
