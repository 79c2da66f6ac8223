/*
 * Records when the evaluation period started, keeping two copies: an HKCU registry value and a
 * hidden file at IAppDataPaths.CaminhoTrial. Each copy is the UTC instant in round-trip text,
 * DPAPI-encrypted for the current user with fixed entropy and Base64-encoded. Reads take the
 * earlier of the readable copies. Writes never replace a readable copy and only fill missing or
 * unreadable ones with the earliest known start, so a deleted copy is rebuilt from the other. File
 * access is serialized by a lock object shared by every instance that uses the same path.
 */
using System.Security.Cryptography;
using System.Text;
using Veldatec.Nfse.Application.Abstractions;
using Microsoft.Win32;

namespace Veldatec.Nfse.Infrastructure.Licensing;

/// <summary>Persiste o primeiro login em HKCU + arquivo protegido por DPAPI.</summary>
public sealed class DpapiTrialClockStore : ITrialClockStore
{
    public const string SubKey = @"Software\VELDATEC\NfseDesktop";
    public const string ValueName = "TrialStartUtc";

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VELDATEC.Nfse.Trial.v1");
    private readonly IAppDataPaths _paths;
    private readonly object _lockArquivo;
    /// <summary>
    /// Keyed case-insensitively by file path, so instances whose paths differ only in casing share
    /// one lock.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

    public DpapiTrialClockStore(IAppDataPaths paths)
    {
        _paths = paths;
        _lockArquivo = Locks.GetOrAdd(paths.CaminhoTrial, _ => new object());
    }

    public DateTimeOffset? ObterPrimeiroLoginUtc()
    {
        var doRegistro = LerProtegido(LerRegistro);
        var doArquivo = LerProtegido(LerArquivo);

        if (doRegistro is null)
            return doArquivo;
        if (doArquivo is null)
            return doRegistro;

        // Unreadable copies count as absent; when both read, the earlier instant wins.
        return doRegistro < doArquivo ? doRegistro : doArquivo;
    }

    public void RegistrarPrimeiroLoginSeAusente(DateTimeOffset utc)
    {
        // When any readable copy exists, its earliest value is kept and utc is ignored; only when
        // neither copy exists is utc, converted to UTC, used.
        DateTimeOffset inicio = ObterPrimeiroLoginUtc() ?? utc.ToUniversalTime();
        GravarRegistro(inicio);
        GravarArquivo(inicio);
    }

    /// <summary>
    /// Any failure yields null, including a missing value, bad Base64, DPAPI refusing data from
    /// another user or altered bytes, or unparseable text, so a corrupt copy is treated as absent.
    /// </summary>
    private static DateTimeOffset? LerProtegido(Func<string?> origem)
    {
        try
        {
            string? b64 = origem();
            if (string.IsNullOrWhiteSpace(b64))
                return null;

            byte[] cipher = Convert.FromBase64String(b64);
            byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            string texto = Encoding.UTF8.GetString(plain);
            return DateTimeOffset.Parse(texto, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }
        catch
        {
            return null;
        }
    }

    private static string? LerRegistro()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(SubKey);
        return key?.GetValue(ValueName) as string;
    }

    private string? LerArquivo()
    {
        lock (_lockArquivo)
        {
            return File.Exists(_paths.CaminhoTrial) ? File.ReadAllText(_paths.CaminhoTrial) : null;
        }
    }

    private static void GravarRegistro(DateTimeOffset utc)
    {
        // A readable registry value is never replaced; an unreadable one is overwritten.
        if (LerProtegido(LerRegistro) is not null)
            return;

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKey, writable: true)
                                ?? throw new InvalidOperationException("Não foi possível gravar o início da avaliação.");
        key.SetValue(ValueName, Proteger(utc), RegistryValueKind.String);
    }

    private void GravarArquivo(DateTimeOffset utc)
    {
        lock (_lockArquivo)
        {
            // Reads through LerArquivoInterno because this code already holds the lock.
            if (LerProtegido(LerArquivoInterno) is not null)
                return;

            string? pasta = Path.GetDirectoryName(_paths.CaminhoTrial);
            if (!string.IsNullOrWhiteSpace(pasta))
                Directory.CreateDirectory(pasta);

            GravarArquivoComRetry(_paths.CaminhoTrial, Proteger(utc));
            // The file is marked hidden only after its content has been written.
            File.SetAttributes(_paths.CaminhoTrial, FileAttributes.Hidden);
        }
    }

    private string? LerArquivoInterno() =>
        File.Exists(_paths.CaminhoTrial) ? File.ReadAllText(_paths.CaminhoTrial) : null;

    /// <summary>
    /// Makes up to five attempts. After each of the first four IOExceptions it waits 40, 80, 120
    /// and then 160 ms, and the fifth failure propagates.
    /// </summary>
    private static void GravarArquivoComRetry(string caminho, string conteudo)
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                File.WriteAllText(caminho, conteudo);
                return;
            }
            catch (IOException) when (i < 4)
            {
                Thread.Sleep(40 * (i + 1));
            }
        }
    }

    private static string Proteger(DateTimeOffset utc)
    {
        string iso = utc.ToUniversalTime().ToString("O");
        byte[] plain = Encoding.UTF8.GetBytes(iso);
        byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }
}
