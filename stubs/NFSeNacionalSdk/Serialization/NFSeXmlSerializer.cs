// Stand-in for the DPS serializer of the NFSeNacionalSdk library (not served by any registry here):
// writes the DPS of the national layout (namespace http://www.sped.fazenda.gov.br/nfse, version 1.00)
// from the request and signs infDPS with the certificate (enveloped XML-DSig, RSA-SHA256).
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NFSeNacionalSdk.Contracts.Requests;
using NFSeNacionalSdk.Contracts.Serialization;

namespace NFSeNacionalSdk.Serialization.Xml;

public sealed class NFSeXmlSerializer
{
    internal static readonly XNamespace Ns = "http://www.sped.fazenda.gov.br/nfse";

    public SignedDpsXml SerializeSignedDps(EmitDpsRequest request, EmitDpsSerializationContext context)
    {
        var prestador = request.Provider;
        var documento = Digitos(prestador.TaxId);
        // Id of infDPS: "DPS" + municipality (7) + kind of document (1 CPF, 2 CNPJ) + document (14)
        // + series (5) + number (15).
        var dpsId = "DPS" + Digitos(request.MunicipalityCode).PadLeft(7, '0') + (documento.Length == 11 ? "1" : "2")
                    + documento.PadLeft(14, '0') + Digitos(request.Series).PadLeft(5, '0') + Digitos(request.Number).PadLeft(15, '0');

        var toma = request.Recipient;
        var end = toma?.Address;
        var serv = request.Service;
        var trib = request.Taxation;
        var dps = new XElement(Ns + "DPS", new XAttribute("versao", "1.00"),
            new XElement(Ns + "infDPS", new XAttribute("Id", dpsId),
                E("tpAmb", (int)context.Environment),
                E("dhEmi", request.IssuedAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
                E("verAplic", context.ApplicationVersion),
                E("serie", request.Series),
                E("nDPS", request.Number),
                E("dCompet", request.CompetenceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                E("tpEmit", (int)request.EmitterType),
                E("cLocEmi", request.MunicipalityCode),
                new XElement(Ns + "prest",
                    Documento(prestador.TaxId), E("IM", prestador.MunicipalRegistration),
                    E("fone", Digitos(prestador.Phone)), E("email", prestador.Email),
                    new XElement(Ns + "regTrib",
                        E("opSimpNac", (int)prestador.SimplesNationalOption),
                        E("regApTribSN", (int?)prestador.SimplifiedNationalTaxRegime),
                        E("regEspTrib", (int)prestador.SpecialTaxRegime))),
                string.IsNullOrWhiteSpace(toma?.TaxId) && string.IsNullOrWhiteSpace(toma?.Name) ? null
                    : new XElement(Ns + "toma",
                        Documento(toma!.TaxId), E("xNome", toma.Name),
                        end is null ? null : new XElement(Ns + "end",
                            new XElement(Ns + "endNac", E("cMun", end.MunicipalityCode), E("CEP", Digitos(end.ZipCode))),
                            E("xLgr", end.Street), E("nro", end.Number), E("xCpl", end.Complement), E("xBairro", end.Neighborhood)),
                        E("fone", Digitos(toma.Phone)), E("email", toma.Email)),
                new XElement(Ns + "serv",
                    new XElement(Ns + "locPrest", E("cLocPrestacao", serv.ServiceLocationMunicipalityCode)),
                    new XElement(Ns + "cServ",
                        E("cTribNac", serv.NationalTaxationCode), E("xDescServ", serv.Description),
                        E("cNBS", serv.NationalClassificationCode))),
                new XElement(Ns + "valores",
                    new XElement(Ns + "vServPrest", E("vServ", serv.Amount)),
                    new XElement(Ns + "trib",
                        new XElement(Ns + "tribMun",
                            E("tribISSQN", (int)trib.IssTaxationType),
                            E("tpRetISSQN", (int)trib.IssWithholdingType),
                            E("pAliq", trib.IssRate)),
                        new XElement(Ns + "totTrib", trib.SimplesNationalTotalTaxRate is { } pSn
                            ? E("pTotTribSN", pSn)
                            : E("indTotTrib", (int?)trib.TotalTaxIndicator))))));

        var document = new XmlDocument { PreserveWhitespace = true };
        using (var reader = dps.CreateReader()) document.Load(reader);
        Assinar(document, dpsId, context.SigningCertificate);
        return new SignedDpsXml(Gravar(document), dpsId);
    }

    /// <summary>Enveloped signature over the element with the given Id, appended to the root.</summary>
    internal static void Assinar(XmlDocument document, string id, X509Certificate2 certificate)
    {
        using var key = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("O certificado não tem chave privada RSA para assinar a DPS.");
        var signed = new SignedXml(document) { SigningKey = key };
        signed.SignedInfo!.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        signed.AddReference(reference);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        signed.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signed.GetXml(), true));
    }

    /// <summary>UTF-8 without BOM and without indentation, so the text is the bytes that were signed.</summary>
    internal static string Gravar(XmlDocument document)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false }))
            document.Save(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    internal static string Digitos(string? valor) => new((valor ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>Blank values give no element, so a missing field is absent from the DPS.</summary>
    private static XElement? E(string nome, object? valor) => valor switch
    {
        null => null,
        string s when string.IsNullOrWhiteSpace(s) => null,
        decimal d => new XElement(Ns + nome, d.ToString("0.00", CultureInfo.InvariantCulture)),
        _ => new XElement(Ns + nome, Convert.ToString(valor, CultureInfo.InvariantCulture)!.Trim())
    };

    private static XElement? Documento(string? valor)
    {
        var digitos = Digitos(valor);
        return E(digitos.Length == 11 ? "CPF" : "CNPJ", digitos);
    }
}
