// Stand-in for the options of the NFSeNacionalSdk library (not served by any registry here).
using System.Security.Cryptography.X509Certificates;
using NFSeNacionalSdk.Core.Enums;

namespace NFSeNacionalSdk.Core.Options;

public sealed class NFSeSdkOptions
{
    public NFSeEnvironment Environment { get; set; } = NFSeEnvironment.RestrictedProduction;
    public X509Certificate2? ClientCertificate { get; set; }
    public NFSeCertificateFileOptions? CertificateFile { get; set; }
}

public sealed class NFSeCertificateFileOptions
{
    public string Path { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public X509KeyStorageFlags StorageFlags { get; set; }
}
