// Stand-in for the DANFSe generator of the Direction.NFSe.Danfe library (not served by any registry
// here): reads an NFS-e XML (national layout, or the program's mock <NFSe ambiente="mock">), fills the
// fields of Templates/Danfe.html and writes them as a one-page PDF.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Direction.NFSe.Danfe;

public sealed class DanfeService
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Fields without which the document is incomplete; each missing one is a warning.</summary>
    private static readonly string[] Obrigatorios = ["ChaveAcesso", "NumeroDps", "Competencia", "PrestadorDocumento", "Descricao", "ValorServico"];

    private readonly string _template;
    private readonly Dictionary<string, string> _municipios;
    private readonly Dictionary<string, string> _ufs;
    private readonly TextWriter? _log;

    public DanfeService(DanfeOptions options, TextWriter? log)
    {
        _template = File.ReadAllText(options.TemplatePath);
        _ufs = LerCsv(options.EstadosCsvPath).ToDictionary(c => c[0], c => c[1]);
        _municipios = LerCsv(options.MunicipiosCsvPath).ToDictionary(c => c[0], c => c[1]);
        _log = log;
    }

    public DanfeResult Generate(string xml, DanfeEnvironment environment, bool cancelled)
    {
        var raiz = XDocument.Parse(xml).Root!;
        if (raiz.Name.LocalName != "NFSe")
            return new DanfeResult([], [new DanfeWarning($"O XML não é uma NFS-e (raiz <{raiz.Name.LocalName}>).")]);

        XElement? Grupo(string nome) => raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);
        string? V(XElement? onde, params string[] nomes) => nomes
            .Select(n => onde?.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim())
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));

        var prestador = Grupo("prest") ?? Grupo("emit");
        var tomador = Grupo("toma");
        var aviso = string.Join(" - ", new[]
        {
            cancelled ? "NFS-e CANCELADA" : null,
            environment == DanfeEnvironment.Homologation ? "SEM VALOR FISCAL (homologação)" : null
        }.OfType<string>());
        var campos = new Dictionary<string, string?>
        {
            ["Aviso"] = aviso,
            ["ChaveAcesso"] = V(raiz, "chaveAcesso") ?? Grupo("infNFSe")?.Attribute("Id")?.Value.Replace("NFS", ""),
            ["NumeroNfse"] = V(raiz, "nNFSe"),
            ["NumeroDps"] = V(raiz, "nDPS"),
            ["SerieDps"] = V(raiz, "serie", "serieDPS"),
            ["Competencia"] = Data(V(raiz, "dCompet"), "dd/MM/yyyy"),
            ["DataEmissao"] = Data(V(raiz, "dhEmi", "dhProc"), "dd/MM/yyyy HH:mm"),
            ["Municipio"] = Municipio(V(raiz, "cLocEmi", "cLocPrestacao")),
            ["PrestadorDocumento"] = Documento(V(prestador, "CNPJ", "CPF")),
            ["PrestadorIm"] = V(prestador, "IM"),
            ["PrestadorNome"] = V(prestador, "xNome") ?? V(Grupo("emit"), "xNome"),
            ["TomadorDocumento"] = Documento(V(tomador, "CNPJ", "CPF", "doc")),
            ["TomadorNome"] = V(tomador, "xNome"),
            ["CodigoServico"] = V(raiz, "cTribNac"),
            ["Descricao"] = V(raiz, "xDescServ"),
            ["ValorServico"] = Numero(V(raiz, "vServ"), "N2"),
            ["AliquotaIss"] = Numero(V(raiz, "pAliq", "pAliqAplic"), "N2") is { } p ? p + "%" : null,
            ["ValorIss"] = Numero(V(raiz, "vISSQN", "vISS"), "N2"),
        };

        var avisos = Obrigatorios.Where(c => string.IsNullOrEmpty(campos[c]))
            .Select(c => new DanfeWarning($"Campo {c} não encontrado no XML.")).ToList();
        foreach (var w in avisos) _log?.WriteLine(w.Message);

        // Each line of the template's body is one line of the page: h1/h2 in bold, the rest plain.
        var corpo = Regex.Match(_template, "<body>(.*)</body>", RegexOptions.Singleline).Groups[1].Value;
        var linhas = new List<(string Texto, int Tamanho, bool Negrito)>();
        foreach (var linha in corpo.Split('\n'))
        {
            var preenchida = Regex.Replace(linha, @"\{\{(\w+)\}\}", m => WebUtility.HtmlEncode(campos.GetValueOrDefault(m.Groups[1].Value) ?? ""));
            var texto = WebUtility.HtmlDecode(Regex.Replace(preenchida, "<[^>]+>", "")).Trim();
            var (tamanho, negrito) = linha.Contains("<h1") ? (14, true) : linha.Contains("<h2") ? (11, true)
                : linha.Contains("aviso") ? (12, true) : (9, false);
            foreach (var parte in Quebrar(texto, (int)(515 / (tamanho * 0.6))))
                linhas.Add((parte, tamanho, negrito));
        }

        return new DanfeResult(PdfSimples.Gerar(linhas), avisos);
    }

    /// <summary>Rows start with the IBGE code; the comment and header lines do not.</summary>
    private static IEnumerable<string[]> LerCsv(string caminho)
        => File.ReadLines(caminho).Where(l => l.Length > 0 && char.IsDigit(l[0])).Select(l => l.Split(';'));

    private string? Municipio(string? codigo)
    {
        if (codigo is null || !_municipios.TryGetValue(codigo, out var nome)) return codigo;
        return _ufs.TryGetValue(codigo[..2], out var uf) ? $"{nome}/{uf}" : nome;
    }

    private static string? Documento(string? d) => d?.Length switch
    {
        14 when d.All(char.IsDigit) => Convert.ToUInt64(d).ToString(@"00\.000\.000\/0000\-00"),
        11 when d.All(char.IsDigit) => Convert.ToUInt64(d).ToString(@"000\.000\.000\-00"),
        _ => d
    };

    private static string? Data(string? valor, string formato)
        => DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d.ToString(formato, PtBr) : valor;

    /// <summary>The decimal separator may be a point (national layout) or a comma (the mock's local formatting).</summary>
    private static string? Numero(string? valor, string formato)
        => decimal.TryParse(valor?.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? n.ToString(formato, PtBr) : valor;

    /// <summary>Blank lines are dropped; long ones break at spaces to fit the page width.</summary>
    private static IEnumerable<string> Quebrar(string texto, int largura)
    {
        foreach (var paragrafo in texto.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var resto = paragrafo;
            while (resto.Length > largura)
            {
                var corte = resto.LastIndexOf(' ', largura);
                if (corte <= 0) corte = largura;
                yield return resto[..corte].TrimEnd();
                resto = resto[corte..].TrimStart();
            }
            if (resto.Length > 0) yield return resto;
        }
    }
}
