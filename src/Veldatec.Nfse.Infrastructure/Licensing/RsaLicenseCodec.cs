using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Infrastructure.Licensing;

/// <summary>
/// Licence key format: base64url(payload JSON) "." base64url(RSA-SHA256 PKCS#1 signature of those
/// JSON bytes). Only verification lives in the program; keys are signed elsewhere.
/// </summary>
public static class RsaLicenseCodec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static ILicenseVerifier CreateVerifier() => new Verificador(LicensePublicKey.Xml);

    private sealed class Verificador : ILicenseVerifier
    {
        private readonly string _chavePublicaXml;

        public Verificador(string chavePublicaXml) => _chavePublicaXml = chavePublicaXml;

        /// <summary>
        /// The signature is checked before the payload is read, so a tampered payload is refused
        /// whatever it says.
        /// </summary>
        public bool TentarLer(string chave, out LicensePayload? payload, out string? erro)
        {
            payload = null;
            var partes = chave.Split('.');
            byte[] dados, assinatura;
            try
            {
                if (partes.Length != 2)
                    throw new FormatException();
                dados = Base64UrlDecode(partes[0]);
                assinatura = Base64UrlDecode(partes[1]);
            }
            catch (FormatException)
            {
                erro = "Chave de licença em formato inválido.";
                return false;
            }

            using var rsa = RSA.Create();
            rsa.FromXmlString(_chavePublicaXml);
            if (!rsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                erro = "Assinatura da chave de licença inválida.";
                return false;
            }

            try
            {
                payload = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(dados), Json);
            }
            catch (JsonException)
            {
                payload = null;
            }

            erro = payload is null ? "Conteúdo da chave de licença ilegível." : null;
            return payload is not null;
        }

        private static byte[] Base64UrlDecode(string texto)
        {
            var b64 = texto.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
    }
}
