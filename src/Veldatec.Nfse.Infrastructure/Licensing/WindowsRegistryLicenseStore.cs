/*
 * Reads and writes a license key string as an HKCU registry value, under the same subkey path the
 * trial clock store uses.
 */
using Microsoft.Win32;
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Licensing;

public sealed class WindowsRegistryLicenseStore : ILicenseStore
{
    public const string SubKey = @"Software\VELDATEC\NfseDesktop";
    public const string ValueName = "LicenseKey";

    public string? ObterChave()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(SubKey);
        // Returns null when the subkey is missing or the value is not a string.
        return key?.GetValue(ValueName) as string;
    }

    public void SalvarChave(string chave)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKey, writable: true)
                                ?? throw new InvalidOperationException("Não foi possível gravar no Registro do Windows.");
        key.SetValue(ValueName, chave, RegistryValueKind.String);
        // Every save overwrites ActivatedUtc with the current UTC time, so it reflects the latest
        // save rather than the first.
        key.SetValue("ActivatedUtc", DateTime.UtcNow.ToString("O"), RegistryValueKind.String);
    }
}
