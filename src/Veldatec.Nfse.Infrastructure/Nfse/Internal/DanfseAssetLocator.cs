/*
 * Builds DanfeOptions for Direction.NFSe.Danfe by finding a folder that contains
 * Templates/Danfe.html. It tries candidate folders under the app's base directory in a fixed order
 * and takes the first match.
 */
using Direction.NFSe.Danfe;

namespace Veldatec.Nfse.Infrastructure.Nfse.Internal;

internal static class DanfseAssetLocator
{
    public static DanfeOptions CriarOptions()
    {
        // Only the template's presence is checked; the two CSV paths are built without checking
        // that the files exist.
        string dir = ResolverPastaAssets() ?? throw new DirectoryNotFoundException("Templates do DANFSe não encontrados na pasta de saída do aplicativo. Recompile o VELDATEC NFS-e Desktop para copiar os arquivos do gerador local.");
        return new DanfeOptions
        {
            BasePath = dir,
            TemplatePath = Path.Combine(dir, "Templates", "Danfe.html"),
            EstadosCsvPath = Path.Combine(dir, "estados.csv"),
            MunicipiosCsvPath = Path.Combine(dir, "municipios.csv")
        };
    }

    internal static string? ResolverPastaAssets()
    {
        foreach (string candidato in Candidatos())
        {
            if (File.Exists(Path.Combine(candidato, "Templates", "Danfe.html")))
                return candidato;
        }

        return null;
    }

    /// <summary>
    /// Earlier candidates take precedence, and because of yield, later paths are never built once a
    /// match is found.
    /// </summary>
    private static IEnumerable<string> Candidatos()
    {
        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "DanfseAssets");
        yield return Path.Combine(baseDir, "Direction.NFSe.Danfe", "Assets");
        yield return Path.Combine(baseDir, "Assets");
        yield return baseDir;
    }
}
