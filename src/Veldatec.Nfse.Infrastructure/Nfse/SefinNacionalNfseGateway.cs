/*
 * Issues, queries and cancels NFSe documents through the national Sefin/ADN services for a
 * configured provider. Every remote operation resolves a PrestadorConfig, loads its A1 certificate
 * from the stored .pfx path with the unprotected password, and then either calls the NFSeNacional
 * SDK client or, for substitution and PDF download, talks HTTP directly with the certificate
 * attached. EmitirAsync builds one EmitDpsRequest and branches to the substitution path when a
 * replaced access key is given. Public methods never throw: they catch everything and return a
 * result record whose error text comes from server messages, the HTTP status or DetalharErro's
 * flattened exception chain.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Direction.NFSe.Danfe;
using NFSeNacionalSdk;
using NFSeNacionalSdk.Contracts.Requests;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;
using NFSeNacionalSdk.Core.Enums;
using Veldatec.Nfse.Domain.Enums;
using NFSeNacionalSdk.Core.Options;

namespace Veldatec.Nfse.Infrastructure.Nfse;

/// <summary>
/// Stateless apart from the three injected services; every call reloads provider data and the
/// certificate, so a changed .pfx or password takes effect on the next operation.
/// </summary>
public sealed class SefinNacionalNfseGateway : INfseGateway
{
    /// <summary>
    /// Supplies the provider record (certificate path, protected password, environment) by id or as
    /// the default.
    /// </summary>
    private readonly IPrestadorConfigRepository _prestadorRepo;
    /// <summary>
    /// Turns the stored protected certificate password back into plain text; a null or blank result
    /// is treated as unavailable.
    /// </summary>
    private readonly ICertificadoStorage _certificados;
    private readonly IAppErrorLogger _logger;

    public SefinNacionalNfseGateway(IPrestadorConfigRepository prestadorRepo, ICertificadoStorage certificados, IAppErrorLogger logger)
    {
        _prestadorRepo = prestadorRepo;
        _certificados = certificados;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failed result instead of throwing for any error, including a missing provider or
    /// certificate raised inside CriarClienteAsync or the substitution path.
    /// </summary>
    public async Task<NfseEmissaoResultado> EmitirAsync(NfseEmissaoRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Built before the branch so the normal and substitution paths sign exactly the same
            // DPS content.
            var emitRequest = MontarEmitDpsRequest(request);
            if (!string.IsNullOrWhiteSpace(request.ChaveAcessoSubstituida))
                return await EmitirComSubstituicaoAsync(request, emitRequest, cancellationToken);

            // The client wraps the provider's certificate and is disposed when this method
            // returns.
            using var client = await CriarClienteAsync(request.Ambiente, request.PrestadorId, cancellationToken);
            var response = await client.EmitDpsAsync(emitRequest, cancellationToken);

            if (!response.Success)
            {
                // Server messages are joined as "code: description" separated by " | "; with none,
                // only the numeric HTTP status is reported.
                var erro = response.Messages is { Count: > 0 }
                    ? string.Join(" | ", response.Messages.Select(m => $"{m.Code}: {m.Description}"))
                    : $"Falha na emissão (HTTP {(int)response.StatusCode}).";
                _logger.Log(erro, $"Sefin.Emitir DPS {request.SerieDps}/{request.NumeroDps}");
                // The submitted DPS XML is still returned on rejection so the caller can keep or
                // inspect what was sent.
                return new NfseEmissaoResultado(false, null, null, response.SubmittedDpsXml, null, erro);
            }

            return new NfseEmissaoResultado(true, response.AccessKey, response.RawXml, response.SubmittedDpsXml, null, null);
        }
        catch (Exception ex)
        {
            _logger.Log(ex, $"Sefin.Emitir DPS {request.SerieDps}/{request.NumeroDps}");
            // Exceptions yield no XML at all, because the failure may happen before anything is
            // serialized.
            return new NfseEmissaoResultado(false, null, null, null, null, DetalharErro(ex));
        }
    }

    /// <summary>
    /// O download remoto do DANFSe foi descontinuado; o documento deve ser gerado
    /// localmente a partir do XML da NFSe.
    /// </summary>
    public Task<NfsePdfResultado> BaixarDanfseAsync(string chaveAcesso, CancellationToken cancellationToken = default, Guid? prestadorId = null)
    {
        // The parameters are discarded; the method completes synchronously with a fixed failure
        // and never contacts a server.
        _ = cancellationToken;
        _ = prestadorId;
        return Task.FromResult(new NfsePdfResultado(
            false,
            null,
            "Download remoto de DANFSe descontinuado. Use a geração local a partir do XML da NFSe."));
    }

    /// <summary>
    /// Fetches the authorized NFSe XML by access key using the provider's environment rather than
    /// one passed by the caller.
    /// </summary>
    public async Task<NfseXmlConsultaResultado> ConsultarXmlNfseAsync(
        string chaveAcesso,
        CancellationToken cancellationToken = default,
        Guid? prestadorId = null)
    {
        try
        {
            // A null prestadorId selects the repository's default provider; if none exists the
            // exception is turned into an error result below.
            var prestador = await ObterPrestadorAsync(prestadorId, cancellationToken)
                ?? throw new InvalidOperationException("Prestador não configurado.");

            using var client = await CriarClienteAsync(prestador.Ambiente, prestador.Id, cancellationToken);

            // Separators are stripped first; if fewer than 44 digits remain, letters are kept as
            // well so a key containing letters is not shortened further.
            var somenteDigitos = new string((chaveAcesso ?? string.Empty).Where(char.IsDigit).ToArray());
            if (somenteDigitos.Length < 44)
                somenteDigitos = new string((chaveAcesso ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

            var resp = await client.GetNfseByAccessKeyAsync(
                new NFSeNacionalSdk.Contracts.Requests.GetNfseByAccessKeyRequest { AccessKey = somenteDigitos },
                cancellationToken);

            // Success with an empty body is treated as not found, so a true result always carries
            // non-blank XML.
            if (!resp.Success || string.IsNullOrWhiteSpace(resp.RawXml))
            {
                var erro = resp.Messages is { Count: > 0 }
                    ? string.Join(" | ", resp.Messages.Select(m => $"{m.Code}: {m.Description}"))
                    : $"NFSe não encontrada (HTTP {(int)resp.StatusCode}).";
                return new NfseXmlConsultaResultado(false, null, erro);
            }

            return new NfseXmlConsultaResultado(true, resp.RawXml, null);
        }
        catch (Exception ex)
        {
            _logger.Log(ex, $"Sefin.ConsultarXml chave={chaveAcesso}");
            return new NfseXmlConsultaResultado(false, null, DetalharErro(ex));
        }
    }

    /// <summary>
    /// Validates the key and author document before sending, so malformed input never reaches the
    /// server but the certificate is still loaded first.
    /// </summary>
    public async Task<NfseCancelamentoResultado> CancelarAsync(NfseCancelamentoRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = await CriarClienteAsync(request.Ambiente, request.PrestadorId, cancellationToken);

            // Same key cleanup as the XML query; a key still under 44 characters after keeping
            // letters is rejected.
            var chave = new string((request.ChaveAcesso ?? string.Empty).Where(char.IsDigit).ToArray());
            if (chave.Length < 44)
                chave = new string((request.ChaveAcesso ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            if (chave.Length < 44)
                return new NfseCancelamentoResultado(false, null, "Chave de acesso inválida para o cancelamento.");

            var autor = new string((request.AutorDocumento ?? string.Empty).Where(char.IsDigit).ToArray());
            // Only 11 or 14 digits are accepted, matching the CPF or CNPJ lengths the error
            // message names; punctuation is removed beforehand.
            if (autor.Length is not (11 or 14))
                return new NfseCancelamentoResultado(false, null, "CNPJ/CPF do prestador inválido para o evento de cancelamento.");

            // The event time is the local clock with its offset, and the justification text is
            // passed through unchecked.
            var response = await client.CancelNfseAsync(new CancelNfseRequest
            {
                AccessKey = chave,
                AuthorTaxId = autor,
                ReasonCode = MapearMotivo(request.Motivo),
                Reason = request.Justificativa,
                EventAt = DateTimeOffset.Now
            }, cancellationToken);

            if (!response.Success)
            {
                var erro = response.Messages is { Count: > 0 }
                    ? string.Join(" | ", response.Messages.Select(m => $"{m.Code}: {m.Description}"))
                    : $"Falha no cancelamento (HTTP {(int)response.StatusCode}).";
                _logger.Log(erro, $"Sefin.Cancelar chave={chave}");
                // The event id from the server is kept even on failure, since a rejected event may
                // still have been registered.
                return new NfseCancelamentoResultado(false, response.EventId, erro);
            }

            return new NfseCancelamentoResultado(true, response.EventId, null);
        }
        catch (Exception ex)
        {
            _logger.Log(ex, $"Sefin.Cancelar chave={request.ChaveAcesso}");
            return new NfseCancelamentoResultado(false, null, DetalharErro(ex));
        }
    }

    /// <summary>
    /// Looks up the municipal ISS rate for a service code and competence month; unlike the other
    /// operations it does not log exceptions.
    /// </summary>
    public async Task<ConsultaAliquotaGatewayResultado> ConsultarAliquotaAsync(
        string codigoMunicipioIbge,
        string codigoServico,
        DateOnly competencia,
        CancellationToken cancellationToken = default,
        Guid? prestadorId = null)
    {
        try
        {
            var prestador = await ObterPrestadorAsync(prestadorId, cancellationToken)
                ?? throw new InvalidOperationException("Prestador não configurado.");

            using var client = await CriarClienteAsync(prestador.Ambiente, prestador.Id, cancellationToken);
            // The service code is normalized to six digits, the same form used for emission.
            var response = await client.GetMunicipalServiceParametersAsync(new GetMunicipalServiceParametersRequest
            {
                MunicipalityCode = codigoMunicipioIbge,
                ServiceCode = NormalizarCodigoTributacao(codigoServico),
                CompetenceDate = competencia
            },  cancellationToken);

            if (!response.Success)
            {
                var msg = response.Messages is { Count: > 0 }
                    ? string.Join(" | ", response.Messages.Select(m => $"{m.Code}: {m.Description}"))
                    : $"Consulta indisponível (HTTP {(int)response.StatusCode}).";
                return new ConsultaAliquotaGatewayResultado(false, null, "sefin-parametros", msg);
            }

            // The raw body is tried first and the SDK's JsonContent only when no rate was found in
            // it.
            var aliq = TentarExtrairAliquota(response.RawJson);
            aliq ??= TentarExtrairAliquota(response.JsonContent);

            // A successful call without a rate still reports success, with a null rate and a
            // message explaining that it was missing.
            return new ConsultaAliquotaGatewayResultado(
                true,
                aliq,
                "adn-parametrizacao",
                aliq.HasValue
                    ? $"Alíquota {aliq.Value:N4}% (município {codigoMunicipioIbge}, serviço {codigoServico})."
                    : "Parâmetros retornados, mas alíquota não encontrada no JSON. Confira RawJson / cadastro municipal.");
        }
        catch (Exception ex)
        {
            return new ConsultaAliquotaGatewayResultado(false, null, "sefin-parametros", DetalharErro(ex));
        }
    }

    /// <summary>
    /// Maps the application request onto the SDK's DPS contract; the emitter is always the provider
    /// and ISS is always due in the municipality and not withheld.
    /// </summary>
    private static EmitDpsRequest MontarEmitDpsRequest(NfseEmissaoRequest request)
    {
        // Simples Nacional changes the tax block: for optants IssRate and the total-tax indicator
        // are null and the rate goes to SimplesNationalTotalTaxRate, defaulting to 2 when
        // AliquotaIss is null; otherwise IssRate is AliquotaIss and the indicator says no
        // approximate tax.
        return new EmitDpsRequest
        {
            Series = request.SerieDps,
            Number = request.NumeroDps.ToString(),
            CompetenceDate = request.Competencia,
            IssuedAt = request.EmitidaEm,
            MunicipalityCode = request.CodigoMunicipioIbge,
            EmitterType = NFSeDpsEmitterType.Provider,
            Provider = new EmitDpsProvider
            {
                TaxId = request.PrestadorCnpj,
                MunicipalRegistration = request.PrestadorIm,
                Email = request.PrestadorEmail,
                Phone = request.PrestadorTelefone,
                SimplesNationalOption = request.OptanteSimplesNacional
                    ? NFSeSimplesNationalOption.Yes
                    : NFSeSimplesNationalOption.No,
                SimplifiedNationalTaxRegime = request.OptanteSimplesNacional
                    ? NFSeSimplifiedNationalTaxRegime.BorneMeEpp
                    : null,
                SpecialTaxRegime = NFSeSpecialTaxRegime.None
            },
            Recipient = new EmitDpsRecipient
            {
                TaxId = request.TomadorDocumento,
                Name = request.TomadorNome,
                Email = request.TomadorEmail,
                Phone = request.TomadorTelefone,
                Address = !string.IsNullOrWhiteSpace(request.TomadorLogradouro)
                    ? new EmitDpsAddress
                    {
                        Street = request.TomadorLogradouro!,
                        Number = request.TomadorNumero ?? "S/N",
                        Complement = request.TomadorComplemento,
                        Neighborhood = request.TomadorBairro ?? "Centro",
                        MunicipalityCode = request.TomadorCodigoMunicipioIbge ?? request.CodigoMunicipioIbge,
                        ZipCode = request.TomadorCep ?? "00000000"
                    }
                    : null
            },
            Service = new EmitDpsService
            {
                NationalTaxationCode = NormalizarCodigoTributacao(request.CodigoServico),
                NationalClassificationCode = request.CodigoNbs,
                Description = request.Discriminacao,
                Amount = request.ValorServico,
                ServiceLocationMunicipalityCode = request.CodigoMunicipioIbge
            },
            Taxation = new EmitDpsTaxation
            {
                IssTaxationType = NFSeIssTaxationType.OperationInMunicipality,
                IssWithholdingType = NFSeIssWithholdingType.NotWithheld,
                IssRate = request.OptanteSimplesNacional ? null : request.AliquotaIss,
                TotalTaxIndicator = request.OptanteSimplesNacional
                    ? null
                    : NFSeTotalTaxIndicator.NotHasApproximateTax,
                SimplesNationalTotalTaxRate = request.OptanteSimplesNacional
                    ? (request.AliquotaIss ?? 2m)
                    : null
            }
        };
    }


    /// <summary>
    /// Emits a replacement NFSe by signing the DPS locally, passing it through DpsSubstituicaoXml
    /// and posting it directly, since this path bypasses the SDK client.
    /// </summary>
    private async Task<NfseEmissaoResultado> EmitirComSubstituicaoAsync(
        NfseEmissaoRequest request,
        EmitDpsRequest emitRequest,
        CancellationToken ct)
    {
        // Configuration problems here return error results instead of throwing, except for a
        // missing provider, which reaches EmitirAsync's catch.
        var prestador = await ObterPrestadorAsync(request.PrestadorId, ct)
            ?? throw new InvalidOperationException("Prestador não configurado.");
        if (string.IsNullOrWhiteSpace(prestador.CaminhoCertificado) || !File.Exists(prestador.CaminhoCertificado))
            return new NfseEmissaoResultado(false, null, null, null, null, "Certificado A1 não configurado.");
        var senha = _certificados.DesprotegerSenha(prestador.SenhaCertificadoProtegida);
        if (string.IsNullOrWhiteSpace(senha))
            return new NfseEmissaoResultado(false, null, null, null, null, "Senha do certificado indisponível. Reimporte o .pfx.");
        // Only digits are kept from the replaced key, with no letter fallback as in the other key
        // checks.
        var chave = new string((request.ChaveAcessoSubstituida ?? string.Empty).Where(char.IsDigit).ToArray());
        if (chave.Length < 44)
            return new NfseEmissaoResultado(false, null, null, null, null, "Chave da nota substituída inválida.");
        // A missing reason counts as Outros, which then requires a trimmed justification of at
        // least 15 characters.
        var motivo = request.MotivoSubstituicao ?? MotivoSubstituicaoNfse.Outros;
        if (motivo == MotivoSubstituicaoNfse.Outros && (request.JustificativaSubstituicao ?? string.Empty).Trim().Length < 15)
            return new NfseEmissaoResultado(false, null, null, null, null, "Para o motivo Outros, informe justificativa com pelo menos 15 caracteres.");

        using var cert = NFSeCertificateLoader.LoadFromPfxFile(
            prestador.CaminhoCertificado,
            senha,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        var env = request.Ambiente == AmbienteNfse.Producao ? NFSeEnvironment.Production : NFSeEnvironment.RestrictedProduction;
        // The SDK serializer produces the signed DPS and its id; both are handed to
        // InjetarEResignar together with the key, reason, justification and certificate, and its
        // output is what gets compressed, posted and returned.
        var serialized = new NFSeNacionalSdk.Serialization.Xml.NFSeXmlSerializer().SerializeSignedDps(
            emitRequest,
            new NFSeNacionalSdk.Contracts.Serialization.EmitDpsSerializationContext
            {
                Environment = env,
                SigningCertificate = cert,
                ApplicationVersion = "Mk3NfseDesktop"
            });

        var xml = DpsSubstituicaoXml.InjetarEResignar(
            serialized.XmlContent,
            serialized.DpsId,
            chave,
            motivo,
            request.JustificativaSubstituicao,
            cert);

        // The host paths are tried in order, once with and once without the API prefix, for the
        // chosen environment.
        var urls = request.Ambiente == AmbienteNfse.Producao
            ? new[] { "https://sefin.nfse.gov.br/SefinNacional/nfse", "https://sefin.nfse.gov.br/API/SefinNacional/nfse" }
            : new[] { "https://sefin.producaorestrita.nfse.gov.br/SefinNacional/nfse", "https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional/nfse" };

        // The certificate authenticates the TLS connection as well as signing the XML.
        var handler = new HttpClientHandler
        {
            ClientCertificates = { cert },
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
        // Requests are pinned to HTTP/1.1, with downgrade allowed by the version policy.
        http.DefaultRequestVersion = new Version(1, 1);
        http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // The JSON body carries the XML gzip-compressed and Base64-encoded under xmlGZipB64; it is
        // built once and reused for each host.
        var payload = System.Text.Json.JsonSerializer.Serialize(new { xmlGZipB64 = DpsSubstituicaoXml.GzipBase64(xml) });
        var erros = new List<string>();
        foreach (var url in urls)
        {
            // New content per attempt, because each StringContent is disposed with its iteration.
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            var lido = LerRespostaEmissao(body);
            // A 2xx status alone is not enough; the reply must also contain an access key,
            // otherwise this host counts as failed and the next one is tried.
            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(lido.Chave))
                return new NfseEmissaoResultado(true, lido.Chave, lido.Xml, xml, null, null);
            // Each failure records status, reason phrase and host, plus parsed server errors or,
            // failing those, the first 180 characters of the body.
            erros.Add($"{(int)response.StatusCode} {response.ReasonPhrase} ({new Uri(url).Host}) {lido.Erro ?? Trecho(body)}".Trim());
        }

        // Every host failed; the signed XML is still returned alongside the joined errors.
        return new NfseEmissaoResultado(false, null, null, xml, null, string.Join(" | ", erros));
    }

    /// <summary>
    /// Reads the emission reply: blank input gives three nulls, and unparseable input gives only an
    /// error made from the body's opening text.
    /// </summary>
    private static (string? Chave, string? Xml, string? Erro) LerRespostaEmissao(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return (null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var chave = LerTexto(root, "chaveAcesso", "accessKey", "ChaveAcesso");
            // The NFSe XML arrives gzip-compressed and Base64-encoded and is expanded by the same
            // helper class that compressed the request.
            var xml = DpsSubstituicaoXml.DescomprimirGzipBase64(LerTexto(root, "nfseXmlGZipB64", "NfseXmlGZipB64", "xmlGZipB64"));
            var erro = LerErros(root);
            return (chave, xml, erro);
        }
        catch { return (null, null, Trecho(json)); }
    }
    /// <summary>
    /// Searches only the top level of an object for the first property whose name matches any
    /// candidate ignoring case and whose value is a string; anything else gives null.
    /// </summary>
    private static string? LerTexto(JsonElement el, params string[] nomes)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        foreach (var prop in el.EnumerateObject())
            if (nomes.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)) && prop.Value.ValueKind == JsonValueKind.String)
                return prop.Value.GetString();
        return null;
    }
    /// <summary>
    /// Walks the whole JSON tree and collects every object that has a message-like property,
    /// pairing it with a code when one exists.
    /// </summary>
    private static string? LerErros(JsonElement el)
    {
        var partes = new List<string>();
        void Visitar(JsonElement atual)
        {
            if (atual.ValueKind == JsonValueKind.Object)
            {
                string? codigo = null; string? mensagem = null;
                foreach (var prop in atual.EnumerateObject())
                {
                    // Matching is by substring, so names such as "codigo" or "cMotivoCod" count as
                    // codes; when several match in one object, the last one wins.
                    if (prop.Name.Contains("cod", StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.String) codigo = prop.Value.GetString();
                    if ((prop.Name.Contains("desc", StringComparison.OrdinalIgnoreCase) || prop.Name.Contains("mensagem", StringComparison.OrdinalIgnoreCase) || prop.Name.Contains("message", StringComparison.OrdinalIgnoreCase)) && prop.Value.ValueKind == JsonValueKind.String) mensagem = prop.Value.GetString();
                    // Nested values are visited during enumeration, so messages from inner objects
                    // are added before the message of the object containing them.
                    if (prop.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) Visitar(prop.Value);
                }
                // For {"erros":[{"codigo":"A","descricao":"B"}]} the inner object adds "A: B"; the
                // outer object has no message and adds nothing.
                if (!string.IsNullOrWhiteSpace(mensagem)) partes.Add(string.IsNullOrWhiteSpace(codigo) ? mensagem! : $"{codigo}: {mensagem}");
            }
            else if (atual.ValueKind == JsonValueKind.Array)
                foreach (var item in atual.EnumerateArray()) Visitar(item);
        }
        Visitar(el);
        // Identical entries are dropped, and no messages at all gives null so callers fall back to
        // the raw body excerpt.
        return partes.Count == 0 ? null : string.Join(" | ", partes.Distinct());
    }
    private static string Trecho(string texto)
    {
        // Flattens line breaks and caps the text at 180 characters for inclusion in error lists.
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
        var unico = texto.ReplaceLineEndings(" ");
        return unico.Length <= 180 ? unico : unico[..180];
    }
    /// <summary>Extrai um resumo curto do corpo HTTP para as mensagens de erro (sem despejar binário PDF).</summary>
    private static string ResumirCorpoResposta(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
            return string.Empty;

        var limpo = corpo.ReplaceLineEndings(" ").Trim();
        // Tags are removed only when both angle brackets appear, so HTML or XML error pages reduce
        // to their text.
        if (limpo.Contains('<') && limpo.Contains('>'))
            limpo = Regex.Replace(limpo, "<[^>]+>", " ");

        limpo = Regex.Replace(limpo, "\\s+", " ").Trim();
        // Whitespace is collapsed before the 160-character cap, so the limit counts visible text.
        return limpo.Length <= 160 ? limpo : limpo[..160];
    }

    /// <summary>
    /// Prefixes a dash separator only when there is something to append, keeping error lines
    /// without a body tidy.
    /// </summary>
    private static string FormatarCorpoErro(string corpo)
        => string.IsNullOrWhiteSpace(corpo) ? string.Empty : " — " + corpo;

    /// <summary>
    /// A given id selects that provider; without one the repository's default is used. Either may
    /// be null.
    /// </summary>
    private async Task<PrestadorConfig?> ObterPrestadorAsync(Guid? prestadorId, CancellationToken ct)
        => prestadorId.HasValue
            ? await _prestadorRepo.ObterPorIdAsync(prestadorId.Value, ct)
            : await _prestadorRepo.ObterAsync(ct);

    /// <summary>
    /// Loads the provider and certificate and builds an SDK client; configuration problems throw
    /// InvalidOperationException, which the public callers convert into error results.
    /// </summary>
    private async Task<NFSeClient> CriarClienteAsync(AmbienteNfse ambiente, Guid? prestadorId, CancellationToken ct)
    {
        var prestador = await ObterPrestadorAsync(prestadorId, ct)
                ?? throw new InvalidOperationException("Prestador não configurado.");

        if (string.IsNullOrWhiteSpace(prestador.CaminhoCertificado) || !File.Exists(prestador.CaminhoCertificado))
            throw new InvalidOperationException("Certificado A1 não configurado. Importe o .pfx em Configurações.");

        // Only a null password is rejected here, whereas the other paths also reject a blank one.
        var senha = _certificados.DesprotegerSenha(prestador.SenhaCertificadoProtegida)
                    ?? throw new InvalidOperationException("Senha do certificado indisponível. Reimporte o .pfx.");

        // Any environment other than Producao maps to the restricted production environment.
        var env = ambiente == AmbienteNfse.Producao ? NFSeEnvironment.Production : NFSeEnvironment.RestrictedProduction;
        var storageFlags = X509KeyStorageFlags.UserKeySet
                         | X509KeyStorageFlags.Exportable
                         | X509KeyStorageFlags.PersistKeySet;
        var cert = NFSeCertificateLoader.LoadFromPfxFile(prestador.CaminhoCertificado, senha, storageFlags);

        // The options carry both the loaded certificate and the file path, password and flags, and
        // the certificate is passed again to the factory.
        var options = new NFSeSdkOptions
        {
            Environment = env,
            ClientCertificate = cert,
            CertificateFile = new NFSeCertificateFileOptions
            {
                Path = prestador.CaminhoCertificado,
                Password = senha,
                StorageFlags = storageFlags
            }
        };
        return NFSeClientFactory.Create(options, cert);
    }

    /// <summary>Baixa o DANFSe, repetindo a tentativa em falhas temporárias.</summary>
    private async Task<NfsePdfResultado> BaixarDanfseComRetryAsync(
        AmbienteNfse ambiente,
        string chaveAcesso,
        int tentativas,
        CancellationToken ct,
        Guid? prestadorId = null)
    {
        NfsePdfResultado? ultimo = null;
        for (var i = 0; i < tentativas; i++)
        {
            if (i > 0)
                await Task.Delay(TimeSpan.FromSeconds(2), ct);

            ultimo = await BaixarDanfseInternalAsync(ambiente, chaveAcesso, ct, prestadorId);
            if (ultimo.Sucesso)
                return ultimo;

            // Não insistir em caso de autorização/certificado.
            if (ultimo.Erro != null &&
                !ultimo.Erro.Contains("503", StringComparison.Ordinal) &&
                !ultimo.Erro.Contains("502", StringComparison.Ordinal) &&
                !ultimo.Erro.Contains("ainda não", StringComparison.OrdinalIgnoreCase))
                return ultimo;
        }

        // Zero attempts leave no result, so the fixed "PDF não disponível." message is returned.
        return ultimo ?? new NfsePdfResultado(false, null, "PDF não disponível.");
    }
    /// <summary>
    /// Tries each DANFSe address for the key and returns the first real PDF; certificate and key
    /// problems produce specific messages before any request is made.
    /// </summary>
    private async Task<NfsePdfResultado> BaixarDanfseInternalAsync(
        AmbienteNfse ambiente,
        string chaveAcesso,
        CancellationToken ct,
        Guid? prestadorId = null)
    {
        try
        {
            var prestador = await ObterPrestadorAsync(prestadorId, ct)
                            ?? throw new InvalidOperationException("Prestador não configurado.");

            // The message distinguishes a certificate that was never imported from a stored path
            // whose file no longer exists.
            if (string.IsNullOrWhiteSpace(prestador.CaminhoCertificado) || !File.Exists(prestador.CaminhoCertificado))
                return new NfsePdfResultado(false, null,
                    string.IsNullOrWhiteSpace(prestador.CaminhoCertificado)
                        ? $"Certificado A1 não importado para \"{prestador.RazaoSocial}\". Importe o .pfx em Prestadores."
                        : $"Arquivo do certificado A1 não encontrado para \"{prestador.RazaoSocial}\". Reimporte o .pfx em Prestadores.");

            var senha = _certificados.DesprotegerSenha(prestador.SenhaCertificadoProtegida);
            if (string.IsNullOrWhiteSpace(senha))
                return new NfsePdfResultado(false, null, "Senha do certificado indisponível. Reimporte o .pfx.");

            var somenteDigitos = new string((chaveAcesso ?? string.Empty).Where(char.IsDigit).ToArray());
            if (somenteDigitos.Length < 44)
                somenteDigitos = new string((chaveAcesso ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

            if (somenteDigitos.Length < 44)
                return new NfsePdfResultado(false, null,
                    $"Chave de acesso inválida para o DANFSe ({somenteDigitos.Length} caracteres).");

            using var cert = NFSeCertificateLoader.LoadFromPfxFile(
                prestador.CaminhoCertificado,
                senha,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            // Production has two candidate addresses and the restricted environment three, all
            // ending in the cleaned key.
            var urls = ambiente == AmbienteNfse.Producao
                ? new[]
                {
                    $"https://adn.nfse.gov.br/danfse/{somenteDigitos}",
                    $"https://sefin.nfse.gov.br/SefinNacional/danfse/{somenteDigitos}"
                }
                : new[]
                {
                    $"https://adn.producaorestrita.nfse.gov.br/danfse/{somenteDigitos}",
                    $"https://sefin.producaorestrita.nfse.gov.br/SefinNacional/danfse/{somenteDigitos}",
                    $"https://sefin.producaorestrita.nfse.gov.br/API/SefinNacional/danfse/{somenteDigitos}"
                };

            var handler = new HttpClientHandler
            {
                ClientCertificates = { cert },
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
            };

            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            http.DefaultRequestVersion = new Version(1, 1);
            http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            // Accept lists PDF and generic binary so either content type may be served.
            http.DefaultRequestHeaders.Accept.ParseAdd("application/pdf");
            http.DefaultRequestHeaders.Accept.ParseAdd("application/octet-stream");

            var erros = new List<string>();

            foreach (var url in urls)
            {
                // A network exception on one address skips the remaining addresses and goes
                // straight to the catch block.
                using var response = await http.GetAsync(url, ct);
                var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                // A success status is not trusted alone; the body must start with the PDF
                // signature, so an HTML page served with 200 counts as a failure.
                if (response.IsSuccessStatusCode && EhPdf(bytes))
                    return new NfsePdfResultado(true, bytes, null);

                // Only the first 512 bytes are decoded for the excerpt, limiting how much of a
                // large body is turned into text.
                var trecho = bytes.Length == 0
                    ? ""
                    : ResumirCorpoResposta(System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(512, bytes.Length)));
                erros.Add($"{(int)response.StatusCode} {response.ReasonPhrase} ({new Uri(url).Host}){FormatarCorpoErro(trecho)}".Trim());
            }

            var detalhe = string.Join(" | ", erros);
            // Each entry starts with its numeric status, so this holds only when every address
            // answered 401 or 403.
            if (erros.TrueForAll(e => e.StartsWith("401") || e.StartsWith("403")))
            {
                var mensagem = $"Sem permissão para o DANFSe. Confira o certificado A1. {detalhe}";
                _logger.Log(mensagem, $"Sefin.DANFSe chave={chaveAcesso}");
                return new NfsePdfResultado(false, null, mensagem);
            }

            // Any other mix of failures is reported as temporary unavailability; its "ainda não"
            // wording is one of the markers that makes the retry loop try again.
            var indisponivel = "O DANFSe ainda não está disponível nos servidores da Sefin/ADN. Isso costuma ser temporário — aguarde alguns minutos e tente de novo, ou baixe pelo portal nfse.gov.br.";
            _logger.Log("DANFSe indisponível. " + detalhe, $"Sefin.DANFSe chave={chaveAcesso}");
            return new NfsePdfResultado(false, null, indisponivel);
        }
        catch (Exception ex)
        {
            _logger.Log(ex, $"Sefin.DANFSe chave={chaveAcesso}");
            return new NfsePdfResultado(false, null, DetalharErro(ex));
        }
    }

    /// <summary>
    /// Checks the four-byte "%PDF" header; bodies shorter than four bytes are never treated as PDF.
    /// </summary>
    private static bool EhPdf(byte[] bytes)
        => bytes is { Length: >= 4 }
           && bytes[0] == (byte)'%'
           && bytes[1] == (byte)'P'
           && bytes[2] == (byte)'D'
           && bytes[3] == (byte)'F';

    /// <summary>Monta mensagem com toda a cadeia de InnerException (SSL, timeout, certificado, etc.).</summary>
    private static string DetalharErro(Exception ex)
    {
        var partes = new List<string>();
        // Follows the InnerException chain from outermost to innermost, skipping blank messages
        // and repeats of one already collected, then joins them with arrows.
        for (var atual = ex; atual != null; atual = atual.InnerException)
        {
            if (string.IsNullOrWhiteSpace(atual.Message))
                continue;
            if (!partes.Contains(atual.Message))
                partes.Add(atual.Message);
        }

        var detalhe = string.Join(" → ", partes);
        // Any SSL, TLS, secure-channel or AuthenticationException text anywhere in the chain gets
        // a certificate and TLS hint prepended to the full detail.
        if (detalhe.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || detalhe.Contains("TLS", StringComparison.OrdinalIgnoreCase)
            || detalhe.Contains("secure channel", StringComparison.OrdinalIgnoreCase)
            || detalhe.Contains("AuthenticationException", StringComparison.OrdinalIgnoreCase))
        {
            return "Falha SSL/TLS na Sefin Nacional. Confira o A1 importado, a senha e se o Windows tem TLS 1.2. " + detalhe;
        }

        return detalhe;
    }

    private static NFSeNacionalSdk.Core.Enums.NFSeCancellationReasonCode MapearMotivo(MotivoCancelamentoNfse motivo)
    {
        // Only the two known reasons are mapped; every other value, including unnamed enum values,
        // becomes Other.
        return motivo switch
        {
            MotivoCancelamentoNfse.ErroNaEmissao => NFSeNacionalSdk.Core.Enums.NFSeCancellationReasonCode.NfseIssuedWithErrors,
            MotivoCancelamentoNfse.ServicoNaoPrestado => NFSeNacionalSdk.Core.Enums.NFSeCancellationReasonCode.ServiceNotProvided,
            _ => NFSeNacionalSdk.Core.Enums.NFSeCancellationReasonCode.Other
        };
    }

    /// <summary>
    /// Example: "17.01" has 4 digits and is read as its first split, "170101", while "17.01.07"
    /// gives "170107". Anything beyond 6 digits is cut off, and a null input gives "000000".
    /// </summary>
    private static string NormalizarCodigoTributacao(string codigo)
    {
        // Aceita "17.01" (uso interno) ou "170107" (formato Sefin)
        var digitos = new string((codigo ?? string.Empty).Where(char.IsDigit).ToArray());
        // A four-digit code gets "01" appended as its sub-item; lengths other than 4 are only cut
        // or left-padded.
        if (digitos.Length == 4)
            digitos += "01";
        if (digitos.Length >= 6)
            return digitos[..6];
        return digitos.PadLeft(6, '0');
    }

    /// <summary>
    /// Parse errors are swallowed and reported as no rate, the same as blank input.
    /// </summary>
    private static decimal? TentarExtrairAliquota(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return FindDecimal(doc.RootElement, "aliquota", "pAliq", "valorAliquota", "Aliquota", "aliq");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first search in document order for the first property named like a rate, ignoring
    /// case, that holds a number or a numeric string.
    /// </summary>
    private static decimal? FindDecimal(JsonElement el, params string[] names)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // A JSON number that fits decimal is returned as is; {"aliquota":2.5} yields
                    // 2.5.
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var d))
                        return d;
                    // String values are parsed with the invariant culture, so "2.5" reads as 2.5.
                    if (prop.Value.ValueKind == JsonValueKind.String
                        && decimal.TryParse(prop.Value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var s))
                        return s;
                }

                // A matching name with an unusable value, or any other property, is searched
                // inside, so {"servico":{"aliq":3}} yields 3.
                var achou = FindDecimal(prop.Value, names);
                if (achou is not null)
                    return achou;
            }
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var achou = FindDecimal(item, names);
                if (achou is not null)
                    return achou;
            }
        }

        return null;
    }
}
