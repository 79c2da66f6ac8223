/*
 * Provides an in-memory NFS-e gateway and a router that sends each INfseGateway call either to it
 * or to SefinNacionalNfseGateway. The mock builds an access key, an XML document and a one-page
 * PDF for each emission, and keeps the PDF in its dictionary under that key. A later DANFSe
 * download therefore succeeds only through the same mock instance that emitted the note. The
 * router picks the target for emission and cancellation from the request's UsarGatewayMock flag.
 * For download, XML lookup and rate lookup it loads the PrestadorConfig and falls back to the mock
 * when none is found.
 */
namespace Veldatec.Nfse.Infrastructure.Nfse;

using Veldatec.Nfse.Application.Abstractions.Nfse;

/// <summary>Gateway NFS-e em memória para testes locais. Use SefinNacional real para produção.</summary>
public class MockNfseGateway : INfseGateway
{
    /// <summary>
    /// Holds the PDFs produced by EmitirAsync, keyed by access key, for as long as this instance
    /// lives. Emitting again with the same key overwrites the earlier entry.
    /// </summary>
    private readonly Dictionary<string, byte[]> _pdfStore = new();

    public Task<NfseEmissaoResultado> EmitirAsync(NfseEmissaoRequest request, CancellationToken cancellationToken = default)
    {
        // Local time feeds the yyMM part of the key, so the same CNPJ and DPS number give a
        // different key in another month.
        var agora = DateTime.Now;
        var chave = GerarChaveAcesso(request.PrestadorCnpj, request.NumeroDps, agora);
        // Only the taker's name and the description pass through Escape. The substitution element
        // chSubstda is written only when a replaced key is given, and an empty or whitespace key
        // counts as absent.
        var xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <NFSe versao="1.00" ambiente="mock">
              <infNFSe Id="NFS{chave}">
                <chaveAcesso>{chave}</chaveAcesso>
                {(string.IsNullOrWhiteSpace(request.ChaveAcessoSubstituida) ? "" : $"<chSubstda>{request.ChaveAcessoSubstituida}</chSubstda>")}
                <nDPS>{request.NumeroDps}</nDPS>
                <serieDPS>{request.SerieDps}</serieDPS>
                <dCompet>{request.Competencia:yyyy-MM-dd}</dCompet>
                <prest><CNPJ>{request.PrestadorCnpj}</CNPJ></prest>
                <toma><doc>{request.TomadorDocumento}</doc><xNome>{Escape(request.TomadorNome)}</xNome></toma>
                <serv>
                  <xDescServ>{Escape(request.Discriminacao)}</xDescServ>
                  <vServ>{request.ValorServico:0.00}</vServ>
                  <vISS>{request.ValorIss:0.00}</vISS>
                </serv>
              </infNFSe>
            </NFSe>
            """;

        var pdf = GerarPdfSimples(chave, request.PrestadorCnpj, request.TomadorNome, request.TomadorDocumento,
            request.Discriminacao, request.ValorServico, request.ValorIss, request.Competencia, request.NumeroDps);
        // Storing the PDF under the key is what lets BaixarDanfseAsync return it later.
        _pdfStore[chave] = pdf;

        return Task.FromResult(new NfseEmissaoResultado(
            Sucesso: true,
            ChaveAcesso: chave,
            XmlNfse: xml,
            XmlDpsEnviado: "<DPS mock/>",
            PdfBytes: pdf,
            MensagemErro: null,
            UsouMock: true));
    }

    public Task<NfsePdfResultado> BaixarDanfseAsync(string chaveAcesso, CancellationToken cancellationToken = default,
        Guid? prestadorId = null)
    {
        // An entry that holds an empty byte array is treated the same as a missing one.
        if (_pdfStore.TryGetValue(chaveAcesso, out var pdf) && pdf.Length > 0)
            return Task.FromResult(new NfsePdfResultado(true, pdf, null));

        return Task.FromResult(new NfsePdfResultado(false, null,
            "PDF mock só existe nesta sessão. Reemita a nota ou use a Sefin real."));
    }

    public Task<NfseXmlConsultaResultado> ConsultarXmlNfseAsync(string chaveAcesso, CancellationToken cancellationToken = default,
        Guid? prestadorId = null) =>
        Task.FromResult(new NfseXmlConsultaResultado(false, null,
            "Consulta de XML indisponível no gateway mock."));

    public Task<NfseCancelamentoResultado> CancelarAsync(NfseCancelamentoRequest request, CancellationToken cancellationToken = default)
    {
        // A blank key fails here, before any protocol is built from it.
        if (string.IsNullOrWhiteSpace(request.ChaveAcesso))
            return Task.FromResult(new NfseCancelamentoResultado(false, null, "Chave de acesso obrigatória.", true));

        // The protocol is "MOCK-" followed by at most the first 8 characters of the key. A
        // 5-character key "ABCDE" gives "MOCK-ABCDE", because Math.Min keeps the slice inside the
        // string.
        return Task.FromResult(new NfseCancelamentoResultado(
            true,
            "MOCK-" + request.ChaveAcesso[..Math.Min(8, request.ChaveAcesso.Length)],
            null,
            true));
    }

    public Task<ConsultaAliquotaGatewayResultado> ConsultarAliquotaAsync(string codigoMunicipioIbge, string codigoServico,
        DateOnly competencia, CancellationToken cancellationToken = default, Guid? prestadorId = null)
    {
        // The dotted check exists because "7.10" does not contain "710". For example, "071001"
        // contains "710" and gets 2.00, while "07.10.01" matches neither test and gets 3.00.
        var aliquota = codigoServico.Contains("710", StringComparison.OrdinalIgnoreCase) ||
                       codigoServico.StartsWith("7.10", StringComparison.OrdinalIgnoreCase)
            ? 2.00m
            : 3.00m;

        return Task.FromResult(new ConsultaAliquotaGatewayResultado(true, aliquota,
            "mock-parametros-municipais",
            $"Alíquota simulada para município {codigoMunicipioIbge}, serviço {codigoServico}, competência {competencia:dd/MM/yyyy}."));
    }

    private static string GerarChaveAcesso(string cnpj, long numeroDps, DateTime agora)
    {
        // The key is a fixed prefix, the CNPJ, yyMM and the DPS number zero-padded to 9 digits.
        // With a 14-digit CNPJ that is 7+14+4+9 = 34 characters.
        var baseKey = $"4202404{cnpj}{agora:yyMM}{numeroDps:D9}";
        // The first 8 hex characters of the SHA-256 of the base make the key depend on all of its
        // parts. In the 34-character example the key reaches 42 characters.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(baseKey))).Substring(0, 8);
        var key = baseKey + hash;
        // PadRight fills with '0' up to 50 characters and the slice cuts anything longer. The
        // 42-character example therefore gets eight trailing zeros, and a longer CNPJ would lose
        // its tail characters.
        return key.PadRight(50, '0')[..50];
    }

    /// <summary>
    /// The fallback to the input keeps the result non-null if Escape returns null.
    /// </summary>
    private static string Escape(string value) =>
        System.Security.SecurityElement.Escape(value) ?? value;

    private static byte[] GerarPdfSimples(string chave, string prestadorCnpj, string tomadorNome, string tomadorDoc,
        string discriminacao, decimal valorServico, decimal valorIss, DateOnly competencia, long numeroDps)
    {
        var linhas = new[]
        {
            "DANFSe - DOCUMENTO AUXILIAR (MOCK)",
            $"Chave: {chave}",
            $"DPS: {numeroDps}",
            $"Competencia: {competencia:dd/MM/yyyy}",
            $"Prestador CNPJ: {prestadorCnpj}",
            $"Tomador: {tomadorNome} ({tomadorDoc})",
            $"Servico: {discriminacao}",
            $"Valor: R$ {valorServico:N2} | ISS: R$ {valorIss:N2}",
        };
        var sb = new System.Text.StringBuilder();
        // Begins the text object and selects the font named F1 at size 10. The page resources map
        // F1 to object 5.
        sb.AppendLine("BT /F1 10 Tf");
        // Td moves relative to the start of the current line, so the first line is placed once at
        // (50, 780) and each later line steps 16 points down from the one before.
        sb.AppendLine("50 780 Td");
        foreach (var linha in linhas)
        {
            // Backslashes are doubled before parentheses are escaped. Otherwise the backslashes
            // added for the parentheses would be doubled too, and the PDF string literal would
            // break.
            var safe = linha.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            sb.AppendLine($"({safe}) Tj 0 -16 Td");
        }
        sb.AppendLine("ET");
        var stream = sb.ToString();
        // Encoding.ASCII turns non-ASCII characters, such as accents in names, into '?'. The
        // content is encoded this way so that /Length counts the same bytes that the final ASCII
        // encoding writes.
        var streamBytes = System.Text.Encoding.ASCII.GetBytes(stream);
        var pdf = new System.Text.StringBuilder();
        pdf.AppendLine("%PDF-1.4");
        // Objects chain in order: catalog 1 points to page tree 2, which lists page 3. Page 3 uses
        // content stream 4 and font 5 on an A4-sized MediaBox.
        pdf.AppendLine("1 0 obj<< /Type /Catalog /Pages 2 0 R >>endobj");
        pdf.AppendLine("2 0 obj<< /Type /Pages /Kids [3 0 R] /Count 1 >>endobj");
        pdf.AppendLine("3 0 obj<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources<< /Font<< /F1 5 0 R >> >> >>endobj");
        pdf.AppendLine($"4 0 obj<< /Length {streamBytes.Length} >>stream");
        pdf.Append(stream);
        pdf.AppendLine("endstream endobj");
        pdf.AppendLine("5 0 obj<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>endobj");
        pdf.AppendLine("xref 0 6");
        pdf.AppendLine("trailer<< /Size 6 /Root 1 0 R >> startxref 0 %%EOF");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

/// <summary>Roteia chamadas para gateway mock ou Sefin Nacional conforme PrestadorConfig.</summary>
public sealed class NfseGatewayRouter : INfseGateway
{
    private readonly Veldatec.Nfse.Application.Abstractions.Repositories.IPrestadorConfigRepository _prestadorRepo;
    private readonly MockNfseGateway _mock;
    private readonly SefinNacionalNfseGateway _sefin;

    public NfseGatewayRouter(Veldatec.Nfse.Application.Abstractions.Repositories.IPrestadorConfigRepository prestadorRepo,
        MockNfseGateway mock, SefinNacionalNfseGateway sefin)
    {
        _prestadorRepo = prestadorRepo;
        _mock = mock;
        _sefin = sefin;
    }

    public async Task<NfseEmissaoResultado> EmitirAsync(NfseEmissaoRequest request, CancellationToken cancellationToken = default)
    {
        // Emission looks only at the request flag and never loads the PrestadorConfig.
        if (request.UsarGatewayMock)
            return await _mock.EmitirAsync(request, cancellationToken);
        return await _sefin.EmitirAsync(request, cancellationToken);
    }

    public async Task<NfsePdfResultado> BaixarDanfseAsync(string chaveAcesso, CancellationToken cancellationToken = default,
        Guid? prestadorId = null)
    {
        var prestador = await ObterPrestadorAsync(prestadorId, cancellationToken);
        // A missing configuration sends the download to the mock rather than to Sefin.
        if (prestador is null || prestador.UsarGatewayMock)
            return await _mock.BaixarDanfseAsync(chaveAcesso, cancellationToken, prestadorId);
        return await _sefin.BaixarDanfseAsync(chaveAcesso, cancellationToken, prestadorId);
    }

    public async Task<NfseXmlConsultaResultado> ConsultarXmlNfseAsync(string chaveAcesso, CancellationToken cancellationToken = default,
        Guid? prestadorId = null)
    {
        var prestador = await ObterPrestadorAsync(prestadorId, cancellationToken);
        if (prestador is null || prestador.UsarGatewayMock)
            return await _mock.ConsultarXmlNfseAsync(chaveAcesso, cancellationToken, prestadorId);
        return await _sefin.ConsultarXmlNfseAsync(chaveAcesso, cancellationToken, prestadorId);
    }

    public async Task<NfseCancelamentoResultado> CancelarAsync(NfseCancelamentoRequest request, CancellationToken cancellationToken = default)
    {
        // Like emission, cancellation routes only by the request flag.
        if (request.UsarGatewayMock)
            return await _mock.CancelarAsync(request, cancellationToken);
        return await _sefin.CancelarAsync(request, cancellationToken);
    }

    public async Task<ConsultaAliquotaGatewayResultado> ConsultarAliquotaAsync(string codigoMunicipioIbge, string codigoServico,
        DateOnly competencia, CancellationToken cancellationToken = default, Guid? prestadorId = null)
    {
        var prestador = await ObterPrestadorAsync(prestadorId, cancellationToken);
        // Rate lookup follows the same rule as download, so with no configuration it gets the
        // mock's fixed rates.
        if (prestador is null || prestador.UsarGatewayMock)
            return await _mock.ConsultarAliquotaAsync(codigoMunicipioIbge, codigoServico, competencia, cancellationToken, prestadorId);
        return await _sefin.ConsultarAliquotaAsync(codigoMunicipioIbge, codigoServico, competencia, cancellationToken, prestadorId);
    }

    private async Task<Veldatec.Nfse.Domain.Entities.PrestadorConfig?> ObterPrestadorAsync(Guid? prestadorId, CancellationToken ct)
    {
        // With an id the provider is loaded by id. Without one, the repository's parameterless
        // ObterAsync decides which configuration is returned.
        if (prestadorId.HasValue)
            return await _prestadorRepo.ObterPorIdAsync(prestadorId.Value, ct);
        return await _prestadorRepo.ObterAsync(ct);
    }
}
