/*
 * Feeds the About screen with its title, version, license status and local storage paths, and
 * offers commands that open the data and log folders in the shell. The license text and paths are
 * read once in the constructor. The version is recomputed on each read.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;

namespace Veldatec.Nfse.Desktop.ViewModels;

public partial class SobreViewModel : ObservableObject
{
    public string Titulo => "VELDATEC NFS-e Desktop";

    public string StatusLicenca { get; }

    public string CaminhoSqlite { get; }

    public string PastaDados { get; }

    public string PastaLogs { get; }

    public string Versao
    {
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
                return informational.Split('+')[0];
            var version = assembly.GetName().Version;
            return version?.ToString(3) ?? "1.0.0";
        }
    }

    public string EmissorNacionalUrl => "https://www.nfse.gov.br/EmissorNacional/";

    public SobreViewModel(LicenseAppService license, IAppDataPaths paths)
    {
        var status = license.ObterStatus();
        // The holder's name is added after the status message only when the license has a holder.
        StatusLicenca = status.Titular is null
            ? status.Mensagem
            : $"{status.Mensagem} Titular: {status.Titular}.";
        CaminhoSqlite = paths.CaminhoSqlite;
        PastaDados = paths.PastaDados;
        PastaLogs = paths.PastaLogs;
    }

    /// <summary>
    /// The toolkit generates an AbrirPastaDadosCommand property from this method for the view to
    /// bind.
    /// </summary>
    [RelayCommand]
    private void AbrirPastaDados()
    {
        // Creates the folder first so the shell has an existing folder to open.
        Directory.CreateDirectory(PastaDados);
        Process.Start(new ProcessStartInfo { FileName = PastaDados, UseShellExecute = true });
    }

    [RelayCommand]
    private void AbrirPastaLogs()
    {
        // Creates the log folder first for the same reason, so the shell always has a folder to
        // open.
        Directory.CreateDirectory(PastaLogs);
        Process.Start(new ProcessStartInfo { FileName = PastaLogs, UseShellExecute = true });
    }
}
