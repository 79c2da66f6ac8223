/*
 * Fixed file locations under one data folder, either the one given or a default under local
 * application data, with the logs, SQLite database and trial file paths built from it.
 */
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Storage;

public sealed class WindowsAppDataPaths : IAppDataPaths
{
    public const string FolderName = "Mk3Nfse";
    public const string SqliteFileName = "veldatec_nfse_v2.db";
    public const string TrialFileName = "trial.dat";

    public WindowsAppDataPaths(string? pastaDados = null)
    {
        // Only null selects the default folder; an empty string is kept and makes every derived
        // path relative.
        PastaDados = pastaDados ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            FolderName);
    }

    public string PastaDados { get; }
    public string PastaLogs => Path.Combine(PastaDados, "logs");
    public string CaminhoSqlite => Path.Combine(PastaDados, SqliteFileName);
    public string CaminhoTrial => Path.Combine(PastaDados, TrialFileName);
}
