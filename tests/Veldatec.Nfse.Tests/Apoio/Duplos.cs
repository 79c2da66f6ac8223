using System.Security.Cryptography.X509Certificates;
using System.Text;
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Tests.Apoio;

// In-memory doubles for the three Windows-only services (registry and DPAPI); everything else is
// the program's own composition.

public sealed class LicencaEmMemoria : ILicenseStore
{
    public string? Chave { get; set; }
    public string? ObterChave() => Chave;
    public void SalvarChave(string chave) => Chave = chave;
}

public sealed class RelogioTrialEmMemoria : ITrialClockStore
{
    public DateTimeOffset? PrimeiroLogin { get; set; }
    public DateTimeOffset? ObterPrimeiroLoginUtc() => PrimeiroLogin;
    public void RegistrarPrimeiroLoginSeAusente(DateTimeOffset utc) => PrimeiroLogin ??= utc;
}

public sealed class CertificadoEmMemoria(string pasta) : ICertificadoStorage
{
    public async Task<CertificadoSalvo> SalvarPfxAsync(Stream conteudo, string nomeArquivo, string senha,
        CancellationToken cancellationToken = default, Guid? prestadorId = null)
    {
        using var ms = new MemoryStream();
        await conteudo.CopyToAsync(ms, cancellationToken);
        using var cert = X509CertificateLoader.LoadPkcs12(ms.ToArray(), senha);
        Directory.CreateDirectory(pasta);
        var destino = Path.Combine(pasta, $"{prestadorId:N}-{Guid.NewGuid():N}.pfx");
        await File.WriteAllBytesAsync(destino, ms.ToArray(), cancellationToken);
        return new CertificadoSalvo(destino, nomeArquivo, ProtegerSenha(senha), cert.NotAfter.ToUniversalTime(), cert.Subject, null);
    }

    public string ProtegerSenha(string senha) => Convert.ToBase64String(Encoding.UTF8.GetBytes(senha));
    public string DesprotegerSenha(string senhaProtegida) => Encoding.UTF8.GetString(Convert.FromBase64String(senhaProtegida));

    public void RemoverArquivo(string caminho)
    {
        if (File.Exists(caminho)) File.Delete(caminho);
    }
}
