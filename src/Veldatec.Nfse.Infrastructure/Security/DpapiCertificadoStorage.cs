/*
 * Stores uploaded PFX certificates as files under local application data, optionally in one
 * subfolder per provider, and protects their passwords with Windows DPAPI for the current user
 * account. SalvarPfxAsync loads the certificate to read its subject, expiry and a CNPJ. It then
 * writes the bytes to a timestamped file and returns the path together with the protected
 * password. DesprotegerSenha reverses ProtegerSenha, and RemoverArquivo deletes a saved file.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Security;

public class DpapiCertificadoStorage : ICertificadoStorage
{
    private readonly string _pasta;

    public DpapiCertificadoStorage()
    {
        _pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mk3Nfse", "certs");
        Directory.CreateDirectory(_pasta);
    }

    public async Task<CertificadoSalvo> SalvarPfxAsync(Stream conteudo, string nomeArquivo, string senha, CancellationToken cancellationToken = default, Guid? prestadorId = null)
    {
        await using var ms = new MemoryStream();
        await conteudo.CopyToAsync(ms, cancellationToken);
        var bytes = ms.ToArray();

        // Loading with the password rejects a wrong password or an unreadable file before anything
        // is written. The ephemeral key set keeps the private key out of the key store.
        using var cert = new X509Certificate2(bytes, senha, X509KeyStorageFlags.EphemeralKeySet);
        var subject = cert.Subject;
        var validoAte = cert.NotAfter.ToUniversalTime();
        var cnpj = ExtrairCnpj(cert);

        var nome = Path.GetFileNameWithoutExtension(nomeArquivo);
        // Invalid file name characters become underscores; for example, cert?01.pfx gives cert_01.
        nome = string.Join("_", nome.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(nome))
            nome = "certificado";

        // A provider id adds a subfolder named by its 32 hex digits, without hyphens.
        var pastaDestino = prestadorId is null
            ? _pasta
            : Path.Combine(_pasta, prestadorId.Value.ToString("N"));
        Directory.CreateDirectory(pastaDestino);

        // The UTC timestamp, to the second, keeps repeated uploads apart; the same name saved
        // within one second overwrites the earlier file.
        var destino = Path.Combine(pastaDestino, $"{nome}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        await File.WriteAllBytesAsync(destino, bytes, cancellationToken);

        return new CertificadoSalvo(destino, Path.GetFileName(nomeArquivo), ProtegerSenha(senha), validoAte, subject, cnpj);
    }

    public string ProtegerSenha(string senha)
    {
        // Only the same Windows user account can unprotect the result, and Base64 lets it be
        // stored as text.
        var protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(senha), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protegido);
    }

    public string? DesprotegerSenha(string senhaProtegida)
    {
        if (string.IsNullOrWhiteSpace(senhaProtegida))
            return null;
        // Throws on invalid Base64 or on data protected under another account; blank input returns
        // null instead.
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(senhaProtegida), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public void RemoverArquivo(string caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho))
            return;
        try
        {
            if (File.Exists(caminho))
                File.Delete(caminho);
        }
        catch
        {
            // Preferência na base; arquivos soltos não precisam abortar a exclusão.
        }
    }

    private static string? ExtrairCnpj(X509Certificate2 cert)
    {
        // The simple name is appended last, so its digits form the tail, and the last 14 digits
        // are taken. For example, digits 0011222333000181 give 11222333000181; fewer than 14
        // digits give null.
        var digits = new string((cert.Subject + " " + cert.GetNameInfo(X509NameType.SimpleName, false)).Where(char.IsDigit).ToArray());
        if (digits.Length < 14) return null;
        return digits[^14..];
    }
}
