/*
 * Reports whether the WhatsApp desktop app is present by checking a fixed list of install paths on
 * disk, and the sharing helper uses the answer to choose the app link over the web link.
 */
using System.IO;

namespace Veldatec.Nfse.Desktop.Helpers;

internal static class WhatsAppAmbiente
{
    public static bool DesktopInstalado()
    {
        // The paths are produced lazily, so the search stops at the first file found.
        foreach (var caminho in ObterCaminhosExecutavel())
        {
            if (File.Exists(caminho))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Yields two per-user install locations under local application data, then one under Program
    /// Files.
    /// </summary>
    private static IEnumerable<string> ObterCaminhosExecutavel()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "WhatsApp", "WhatsApp.exe");
        yield return Path.Combine(local, "Programs", "WhatsApp", "WhatsApp.exe");

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(programFiles, "WhatsApp", "WhatsApp.exe");
    }
}
