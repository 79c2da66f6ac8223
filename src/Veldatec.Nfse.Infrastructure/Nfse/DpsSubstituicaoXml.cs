/*
 * Adds a substitution group to an already signed DPS and signs it again, alongside helpers that
 * gzip and Base64-encode XML text and reverse that. InjetarEResignar strips every existing XML
 * signature, inserts subst into infDPS if it is not already there, then hands the document to
 * Assinar. Assinar builds an enveloped RSA-SHA256 signature over the element whose Id matches
 * dpsId and appends it to the root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Infrastructure.Nfse;

internal static class DpsSubstituicaoXml
{
    private const string NsNfse = "http://www.sped.fazenda.gov.br/nfse";
    private const string NsDs = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>
    /// Insere o grupo subst no infDPS e assina novamente o documento.
    /// A segunda assinatura é obrigatória porque o grupo de substituição altera o conteúdo assinado.
    /// </summary>
    public static string InjetarEResignar(
        string xmlAssinado,
        string dpsId,
        string chaveSubstituida,
        MotivoSubstituicaoNfse motivo,
        string? justificativa,
        X509Certificate2 certificado)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xmlAssinado);

        // ToList snapshots the live node list first, since removing nodes while enumerating it
        // would skip entries. The old signature would no longer match once subst is added.
        foreach (XmlNode signature in document.GetElementsByTagName("Signature", NsDs).Cast<XmlNode>().ToList())
            signature.ParentNode?.RemoveChild(signature);

        // Only direct children of the root are searched, so infDPS must sit immediately under the
        // document element.
        var infDps = ElementoLocal(document.DocumentElement, "infDPS")
            ?? throw new InvalidOperationException("DPS sem infDPS; não foi possível incluir a substituição.");

        // If subst is already present it is left as is, but the document is still signed again.
        if (ElementoLocal(infDps, "subst") == null)
        {
            var subst = document.CreateElement("subst", NsNfse);
            subst.AppendChild(Texto(document, "chSubstda", chaveSubstituida));
            // Formats the enum's numeric value with two digits, e.g. value 1 becomes "01".
            subst.AppendChild(Texto(document, "cMotivo", ((int)motivo).ToString("00")));
            if (!string.IsNullOrWhiteSpace(justificativa))
                subst.AppendChild(Texto(document, "xMotivo", justificativa.Trim()));

            // subst is placed before prest to keep the element order inside infDPS; without a
            // prest child it goes at the end.
            var prest = ElementoLocal(infDps, "prest");
            if (prest == null) infDps.AppendChild(subst);
            else infDps.InsertBefore(subst, prest);
        }

        return Assinar(document, dpsId, certificado);
    }

    private static string Assinar(XmlDocument document, string referenceId, X509Certificate2 certificate)
    {
        // The RSA key is disposed when Assinar returns, after ComputeSignature has used it.
        using var key = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("O certificado A1 não expõe chave RSA para assinar a DPS substituta.");

        var signedXml = new DpsSignedXml(document) { SigningKey = key };
        // The standard C14N the DPS schema requires is used for both SignedInfo and the reference.
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        var reference = new Reference
        {
            Uri = "#" + referenceId,
            DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256",
        };
        // The enveloped transform leaves the Signature element out of the digest, which lets it
        // live inside the signed document.
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigC14NTransform());
        signedXml.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.KeyInfo = keyInfo;
        signedXml.ComputeSignature();

        if (document.DocumentElement == null)
            throw new InvalidOperationException("DPS sem elemento raiz para receber a assinatura.");

        // The signature is appended only after ComputeSignature; any change to the document after
        // this point would break the digest.
        document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));

        using var stream = new MemoryStream();
        // No indentation and no BOM: with whitespace preserved, reformatting would alter the
        // signed content.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            OmitXmlDeclaration = false,
        };
        using (var writer = XmlWriter.Create(stream, settings)) document.Save(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string GzipBase64(string xml)
    {
        var bytes = Encoding.UTF8.GetBytes(xml);
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the gzip stream is disposed. Disposing the gzip
        // stream first flushes the gzip trailer, so ToArray sees complete data.
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize, true))
            gzip.Write(bytes, 0, bytes.Length);

        return Convert.ToBase64String(output.ToArray());
    }

    public static string? DescomprimirGzipBase64(string? valor)
    {
        // Blank input, invalid Base64 and corrupt gzip data all yield null rather than an
        // exception.
        if (string.IsNullOrWhiteSpace(valor))
            return null;

        try
        {
            using var input = new MemoryStream(Convert.FromBase64String(valor));
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
        }
        catch
        {
            return null;
        }
    }

    private static XmlElement Texto(XmlDocument doc, string nome, string valor)
    {
        var element = doc.CreateElement(nome, NsNfse);
        element.InnerText = valor;
        return element;
    }

    private static XmlElement? ElementoLocal(XmlNode? pai, string localName)
    {
        if (pai == null) return null;
        return pai.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
    }

    private sealed class DpsSignedXml : SignedXml
    {
        public DpsSignedXml(XmlDocument document) : base(document) { }

        /// <summary>
        /// When the base lookup finds nothing, falls back to scanning every element for an Id
        /// attribute that matches exactly, returning the first in document order.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument document, string idValue) =>
            base.GetIdElement(document, idValue) ?? FindByIdAttribute(document, idValue);

        private static XmlElement? FindByIdAttribute(XmlDocument document, string idValue)
        {
            if (document?.DocumentElement == null) return null;
            foreach (XmlElement element in document.GetElementsByTagName("*"))
            {
                if (string.Equals(element.GetAttribute("Id"), idValue, System.StringComparison.Ordinal))
                    return element;
            }
            return null;
        }
    }
}
