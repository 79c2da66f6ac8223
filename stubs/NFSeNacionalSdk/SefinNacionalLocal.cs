// Stand-in for the Sefin Nacional service that the NFSeNacionalSdk client calls (unreachable here):
// runs in-process and keeps what it authorises in a folder under the temp path, one per environment,
// so a later client finds it. Everything it answers is computed from what was sent.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NFSeNacionalSdk.Contracts.Requests;
using NFSeNacionalSdk.Contracts.Responses;
using NFSeNacionalSdk.Core.Enums;
using NFSeNacionalSdk.Serialization.Xml;

namespace NFSeNacionalSdk;

internal sealed class SefinNacionalLocal(NFSeEnvironment ambiente)
{
    private const string Ns = "http://www.sped.fazenda.gov.br/nfse";

    /// <summary>Fields of infDPS the service requires, with the format each must have.</summary>
    private static readonly (string Codigo, string Campo, string Formato, string Descricao)[] Regras =
    [
        ("E001", "serie", @"^\d{1,5}$", "Série da DPS (serie) ausente ou inválida."),
        ("E002", "nDPS", @"^[1-9]\d{0,14}$", "Número da DPS (nDPS) ausente ou inválido."),
        ("E003", "dhEmi", @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}[+-]\d{2}:\d{2}$", "Data e hora de emissão (dhEmi) ausente ou inválida."),
        ("E004", "dCompet", @"^\d{4}-\d{2}-\d{2}$", "Data de competência (dCompet) ausente ou inválida."),
        ("E005", "cLocEmi", @"^\d{7}$", "Município emissor (cLocEmi) ausente ou inválido."),
        ("E006", "prest", @"^(\d{11}|\d{14})$", "CNPJ/CPF do prestador ausente ou inválido."),
        ("E007", "cTribNac", @"^\d{6}$", "Código de tributação nacional (cTribNac) ausente ou inválido."),
        ("E008", "xDescServ", @"\S", "Descrição do serviço (xDescServ) não informada."),
        ("E009", "vServ", @"^(?!0+\.00$)\d+\.\d{2}$", "Valor do serviço (vServ) ausente ou zero."),
    ];

    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "NFSeNacionalSdk",
        ambiente == NFSeEnvironment.Production ? "producao" : "producao-restrita");

    public EmitDpsResponse ReceberDps(string xmlDps)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xmlDps);
        var inf = doc.DocumentElement?["infDPS", Ns];
        var erros = new List<NFSeMessage>();
        if (inf is null || !AssinaturaValida(doc, inf))
            erros.Add(new("E010", "Assinatura digital da DPS ausente ou inválida."));
        var x = inf is null ? null : XElement.Parse(inf.OuterXml);
        foreach (var (codigo, campo, formato, descricao) in Regras)
        {
            var valor = campo == "prest" ? Documento(x?.Element(XName.Get("prest", Ns))) : Valor(x, campo);
            if (!Regex.IsMatch(valor ?? string.Empty, formato))
                erros.Add(new(codigo, descricao));
        }

        string? chave = null;
        if (erros.Count == 0)
        {
            chave = GerarChave(x!);
            if (File.Exists(Arquivo(chave)))
                erros.Add(new("E011", $"DPS já convertida na NFS-e {chave} (Id {inf!.GetAttribute("Id")})."));
        }
        if (erros.Count > 0)
            return new() { StatusCode = HttpStatusCode.BadRequest, Messages = erros, SubmittedDpsXml = xmlDps };

        var nfse = MontarNfse(doc, x!, chave!);
        Directory.CreateDirectory(_pasta);
        File.WriteAllText(Arquivo(chave!), nfse);
        return new() { Success = true, StatusCode = HttpStatusCode.Created, AccessKey = chave, RawXml = nfse, SubmittedDpsXml = xmlDps };
    }

    public GetNfseByAccessKeyResponse ConsultarNfse(string chave)
        => File.Exists(Arquivo(chave))
            ? new() { Success = true, StatusCode = HttpStatusCode.OK, RawXml = File.ReadAllText(Arquivo(chave)) }
            : new() { StatusCode = HttpStatusCode.NotFound, Messages = [new("E404", $"NFS-e {chave} não encontrada.")] };

    /// <summary>Records the cancellation event (101101) next to the note; only its issuer may cancel it, once.</summary>
    public CancelNfseResponse Cancelar(CancelNfseRequest pedido)
    {
        var chave = pedido.AccessKey;
        if (!File.Exists(Arquivo(chave)))
            return new() { StatusCode = HttpStatusCode.NotFound, Messages = [new("E404", $"NFS-e {chave} não encontrada.")] };
        var eventoId = $"PRE{chave}101101001";
        var arquivoEvento = Path.ChangeExtension(Arquivo(chave), ".cancelamento.xml");
        if (File.Exists(arquivoEvento))
            return new() { StatusCode = HttpStatusCode.Conflict, EventId = eventoId, Messages = [new("E020", $"NFS-e {chave} já cancelada (evento {eventoId}).")] };
        var emitente = Documento(XElement.Parse(File.ReadAllText(Arquivo(chave))).Descendants(XName.Get("prest", Ns)).FirstOrDefault());
        if (emitente != NFSeXmlSerializer.Digitos(pedido.AuthorTaxId))
            return new() { StatusCode = HttpStatusCode.BadRequest, Messages = [new("E021", "O autor do evento não é o emitente da NFS-e.")] };

        XNamespace ns = Ns;
        new XElement(ns + "evento", new XElement(ns + "infPedReg", new XAttribute("Id", eventoId),
            new XElement(ns + "dhEvento", pedido.EventAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
            new XElement(ns + "autor", emitente),
            new XElement(ns + "chNFSe", chave),
            new XElement(ns + "e101101",
                new XElement(ns + "xDesc", "Cancelamento de NFS-e"),
                new XElement(ns + "cMotivo", (int)pedido.ReasonCode),
                new XElement(ns + "xMotivo", pedido.Reason)))).Save(arquivoEvento);
        return new() { Success = true, StatusCode = HttpStatusCode.Created, EventId = eventoId };
    }

    /// <summary>The stand-in holds no municipal parametrisation, so every lookup is "not found".</summary>
    public GetMunicipalServiceParametersResponse ConsultarParametrosMunicipais(GetMunicipalServiceParametersRequest pedido)
        => new()
        {
            StatusCode = HttpStatusCode.NotFound,
            Messages = [new("E404", $"Parâmetros do serviço {pedido.ServiceCode} não encontrados para o município {pedido.MunicipalityCode} em {pedido.CompetenceDate:MM/yyyy}.")]
        };

    private string Arquivo(string chave) => Path.Combine(_pasta, NFSeXmlSerializer.Digitos(chave) + ".xml");

    /// <summary>The signature must reference infDPS and verify with the certificate it carries.</summary>
    private static bool AssinaturaValida(XmlDocument doc, XmlElement inf)
    {
        if (doc.DocumentElement?["Signature", SignedXml.XmlDsigNamespaceUrl] is not { } elemento) return false;
        try
        {
            var signed = new SignedXml(doc);
            signed.LoadXml(elemento);
            var certificado = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.Cast<X509Certificate2>()).FirstOrDefault();
            return certificado is not null
                   && signed.SignedInfo!.References.Count == 1
                   && ((Reference)signed.SignedInfo.References[0]!).Uri == "#" + inf.GetAttribute("Id")
                   && signed.SignedInfo.SignatureMethod == SignedXml.XmlDsigRSASHA256Url
                   && signed.CheckSignature(certificado, true);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Access key of 50 digits: municipality (7), generating environment (1, Sefin Nacional = 2),
    /// kind of document (1), document (14), note number (13, the DPS number), year and month of
    /// issue (4), a 9-digit code from the DPS Id, and a mod-11 check digit.
    /// </summary>
    private static string GerarChave(XElement inf)
    {
        var doc = Documento(inf.Element(XName.Get("prest", Ns)))!;
        var emissao = DateTimeOffset.Parse(Valor(inf, "dhEmi")!, CultureInfo.InvariantCulture);
        var codigo = BitConverter.ToUInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes((string)inf.Attribute("Id")!))) % 1_000_000_000;
        var corpo = Valor(inf, "cLocEmi") + "2" + (doc.Length == 11 ? "1" : "2") + doc.PadLeft(14, '0')
                    + Valor(inf, "nDPS")!.PadLeft(13, '0')[^13..] + emissao.ToString("yyMM", CultureInfo.InvariantCulture) + codigo.ToString("D9");
        var soma = 0;
        for (int i = corpo.Length - 1, peso = 2; i >= 0; i--, peso = peso == 9 ? 2 : peso + 1)
            soma += (corpo[i] - '0') * peso;
        var dv = 11 - soma % 11;
        return corpo + (dv >= 10 ? 0 : dv);
    }

    /// <summary>The NFS-e: the note's own data (number, status, issuer, amounts) wrapping the signed DPS.</summary>
    private static string MontarNfse(XmlDocument dps, XElement inf, string chave)
    {
        var vServ = decimal.Parse(Valor(inf, "vServ")!, CultureInfo.InvariantCulture);
        var pAliq = Valor(inf, "pAliq") is { } a ? decimal.Parse(a, CultureInfo.InvariantCulture) : (decimal?)null;
        var prest = inf.Element(XName.Get("prest", Ns))!;
        string D(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        var nfse = new XmlDocument { PreserveWhitespace = true };
        nfse.LoadXml(new XElement(XName.Get("NFSe", Ns), new XAttribute("versao", "1.00"),
            new XElement(XName.Get("infNFSe", Ns), new XAttribute("Id", "NFS" + chave),
                new XElement(XName.Get("nNFSe", Ns), Valor(inf, "nDPS")),
                new XElement(XName.Get("ambGer", Ns), 2),
                new XElement(XName.Get("tpEmis", Ns), 1),
                new XElement(XName.Get("cStat", Ns), 100),
                new XElement(XName.Get("dhProc", Ns), DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
                new XElement(XName.Get("emit", Ns), prest.Elements().Where(e => e.Name.LocalName is "CNPJ" or "CPF" or "IM")),
                new XElement(XName.Get("valores", Ns),
                    new XElement(XName.Get("vBC", Ns), D(vServ)),
                    pAliq is null ? null : new XElement(XName.Get("pAliqAplic", Ns), D(pAliq.Value)),
                    pAliq is null ? null : new XElement(XName.Get("vISSQN", Ns), D(Math.Round(vServ * pAliq.Value / 100, 2))),
                    new XElement(XName.Get("vLiq", Ns), D(vServ))))).ToString(SaveOptions.DisableFormatting));
        nfse.DocumentElement!.FirstChild!.AppendChild(nfse.ImportNode(dps.DocumentElement!, true));
        return NFSeXmlSerializer.Gravar(nfse);
    }

    private static string? Valor(XElement? inf, string campo)
        => inf?.Descendants(XName.Get(campo, Ns)).FirstOrDefault()?.Value;

    private static string? Documento(XElement? pessoa)
        => pessoa?.Elements().FirstOrDefault(e => e.Name.LocalName is "CNPJ" or "CPF")?.Value;
}
