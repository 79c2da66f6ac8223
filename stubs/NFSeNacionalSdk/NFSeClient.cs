// Stand-in for the client of the NFSeNacionalSdk library (not served by any registry here). The
// client side is real (the DPS is serialized and signed with the certificate); the Sefin Nacional
// it talks to is SefinNacionalLocal, an in-process stand-in with no network.
using System.Security.Cryptography.X509Certificates;
using NFSeNacionalSdk.Contracts.Requests;
using NFSeNacionalSdk.Contracts.Responses;
using NFSeNacionalSdk.Contracts.Serialization;
using NFSeNacionalSdk.Core.Options;
using NFSeNacionalSdk.Serialization.Xml;

namespace NFSeNacionalSdk;

public sealed class NFSeClient : IDisposable
{
    private readonly NFSeSdkOptions _options;
    private readonly X509Certificate2 _certificate;
    private readonly SefinNacionalLocal _sefin;

    internal NFSeClient(NFSeSdkOptions options, X509Certificate2 certificate)
    {
        _options = options;
        _certificate = certificate;
        _sefin = new SefinNacionalLocal(options.Environment);
    }

    public Task<EmitDpsResponse> EmitDpsAsync(EmitDpsRequest request, CancellationToken cancellationToken = default)
    {
        var dps = new NFSeXmlSerializer().SerializeSignedDps(request, new EmitDpsSerializationContext
        {
            Environment = _options.Environment,
            SigningCertificate = _certificate,
            ApplicationVersion = "NFSeNacionalSdk " + typeof(NFSeClient).Assembly.GetName().Version
        });
        return Task.FromResult(_sefin.ReceberDps(dps.XmlContent));
    }

    public Task<GetNfseByAccessKeyResponse> GetNfseByAccessKeyAsync(GetNfseByAccessKeyRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(_sefin.ConsultarNfse(request.AccessKey));

    public Task<CancelNfseResponse> CancelNfseAsync(CancelNfseRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(_sefin.Cancelar(request));

    public Task<GetMunicipalServiceParametersResponse> GetMunicipalServiceParametersAsync(
        GetMunicipalServiceParametersRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(_sefin.ConsultarParametrosMunicipais(request));

    /// <summary>The client owns the certificate it was created with.</summary>
    public void Dispose() => _certificate.Dispose();
}

public static class NFSeClientFactory
{
    public static NFSeClient Create(NFSeSdkOptions options, X509Certificate2 certificate) => new(options, certificate);
}

public static class NFSeCertificateLoader
{
    public static X509Certificate2 LoadFromPfxFile(string path, string password, X509KeyStorageFlags storageFlags)
        => X509CertificateLoader.LoadPkcs12FromFile(path, password, storageFlags);
}
