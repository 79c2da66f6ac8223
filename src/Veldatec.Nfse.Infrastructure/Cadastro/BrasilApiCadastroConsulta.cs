/*
 * Looks up a company's registration data by CNPJ over HTTP and maps it to a CadastroConsultaDto
 * wrapped in a Result. ConsultarAsync validates the input through DocumentoFederal and turns away
 * individuals' documents. It then sends a GET through the injected HttpClient, deserializes the
 * JSON into the private BrasilApiCnpjResponse and normalizes each field. Expected failures come
 * back as failed Results with user-facing messages: a bad document, a 404, another error status, a
 * missing name or IBGE code, a network error or a timeout. Only cancellation requested by the
 * caller escapes as an exception.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Infrastructure.Cadastro;

public sealed class BrasilApiCadastroConsulta : ICadastroDocumentoConsulta
{
    private readonly HttpClient _http;

    public BrasilApiCadastroConsulta(HttpClient http)
    {
        _http = http;
    }

    public async Task<Result<CadastroConsultaDto>> ConsultarAsync(string documento, CancellationToken cancellationToken = default)
    {
        DocumentoFederal doc;
        try
        {
            // Criar reports invalid input with ArgumentException, and its message becomes the
            // failure text; any other exception type propagates.
            doc = DocumentoFederal.Criar(documento);
        }
        catch (ArgumentException ex)
        {
            return Result.Fail<CadastroConsultaDto>(ex.Message);
        }

        // A TipoPessoa.Fisica document fails here before any HTTP request is made.
        if (doc.Tipo == TipoPessoa.Fisica)
            return Result.Fail<CadastroConsultaDto>("A consulta automática vale só para CNPJ. Para CPF, preencha nome e endereço (o IBGE sai pelo CEP, se informar).");

        // The path is relative, so it resolves against the HttpClient's BaseAddress.
        try
        {
            using HttpResponseMessage response = await _http.GetAsync($"api/cnpj/v1/{doc.Numero}", cancellationToken);

            // The 404 check runs before the generic success test so that an unknown CNPJ gets its
            // own message.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return Result.Fail<CadastroConsultaDto>("CNPJ não encontrado na base da Receita.");

            if (!response.IsSuccessStatusCode)
                return Result.Fail<CadastroConsultaDto>("Não foi possível consultar o CNPJ agora. Tente de novo em instantes.");

            BrasilApiCnpjResponse? json = await response.Content.ReadFromJsonAsync<BrasilApiCnpjResponse>(cancellationToken);
            // A missing or blank razao_social fails the lookup even when the request succeeded.
            if (json is null || string.IsNullOrWhiteSpace(json.RazaoSocial))
                return Result.Fail<CadastroConsultaDto>("A consulta não retornou os dados cadastrais.");

            // D7 left-pads with zeros, so 123 becomes "0000123"; null gives an empty string, and
            // 12345678 gives eight characters, and both fail the length check.
            string ibge = json.CodigoMunicipioIbge?.ToString("D7") ?? string.Empty;
            if (ibge.Length != 7)
                return Result.Fail<CadastroConsultaDto>("A consulta não trouxe o código IBGE do município.");

            string logradouro = string.IsNullOrWhiteSpace(json.DescricaoTipoLogradouro)
                ? string.Empty
                : json.DescricaoTipoLogradouro.Trim();

            // Blank parts are dropped before joining, so "RUA" and " das Flores " give "RUA das
            // Flores" with no stray spaces; if both are blank the result is empty and Logradouro
            // later falls back to "—".
            string endereco = string.Join(' ', new[] { logradouro, json.Logradouro?.Trim() }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            string? aviso = null;
            // Any status other than ATIVA, compared case-insensitively and including null, only
            // adds a warning and the lookup still succeeds; null reads "Situação cadastral: não
            // informada."
            if (!string.Equals(json.DescricaoSituacaoCadastral, "ATIVA", StringComparison.OrdinalIgnoreCase))
                aviso = $"Situação cadastral: {json.DescricaoSituacaoCadastral ?? "não informada"}.";

            // Blank optional fields become null, while Bairro, Municipio and Uf become empty strings;
            // Numero defaults to S/N.
            var dto = new CadastroConsultaDto(
                Documento: doc.Formatado(),
                Nome: json.RazaoSocial.Trim(),
                NomeFantasia: string.IsNullOrWhiteSpace(json.NomeFantasia) ? null : json.NomeFantasia.Trim(),
                Email: string.IsNullOrWhiteSpace(json.Email) ? null : json.Email.Trim(),
                Telefone: Telefone(json.DddTelefone1),
                Logradouro: string.IsNullOrWhiteSpace(endereco) ? "—" : endereco,
                Numero: string.IsNullOrWhiteSpace(json.Numero) ? "S/N" : json.Numero.Trim(),
                Complemento: string.IsNullOrWhiteSpace(json.Complemento) ? null : json.Complemento.Trim(),
                Bairro: json.Bairro?.Trim() ?? string.Empty,
                Municipio: json.Municipio?.Trim() ?? string.Empty,
                Uf: json.Uf?.Trim() ?? string.Empty,
                CodigoMunicipioIbge: ibge,
                Cep: OnlyDigits(json.Cep),
                Aviso: aviso);

            return Result.Ok(dto);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token was cancelled, so a deliberate
            // cancellation is not reported as a network failure.
            throw;
        }
        // A cancellation the caller did not ask for is the client's timeout.
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // HttpRequestException and the client's timeout share one generic message.
            return Result.Fail<CadastroConsultaDto>("Falha de rede ao consultar o CNPJ.");
        }
    }

    /// <summary>
    /// Null becomes an empty string, and char.IsDigit keeps Unicode decimal digits, so "01310-100"
    /// becomes "01310100".
    /// </summary>
    private static string OnlyDigits(string? value) =>
        new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Keeps the digits only when there are at least 10; "(11) 3456-7890" gives "1134567890", while
    /// "3456-7890" has 8 digits and gives null. There is no upper length limit.
    /// </summary>
    private static string? Telefone(string? bruto)
    {
        string digits = OnlyDigits(bruto);
        if (digits.Length < 10)
            return null;
        return digits;
    }

    /// <summary>
    /// JsonPropertyName maps the API's snake_case fields, and every property is nullable, so absent
    /// fields deserialize to null.
    /// </summary>
    private sealed class BrasilApiCnpjResponse
    {
        [JsonPropertyName("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonPropertyName("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("ddd_telefone_1")]
        public string? DddTelefone1 { get; set; }

        [JsonPropertyName("descricao_tipo_de_logradouro")]
        public string? DescricaoTipoLogradouro { get; set; }

        [JsonPropertyName("logradouro")]
        public string? Logradouro { get; set; }

        [JsonPropertyName("numero")]
        public string? Numero { get; set; }

        [JsonPropertyName("complemento")]
        public string? Complemento { get; set; }

        [JsonPropertyName("bairro")]
        public string? Bairro { get; set; }

        [JsonPropertyName("municipio")]
        public string? Municipio { get; set; }

        [JsonPropertyName("uf")]
        public string? Uf { get; set; }

        [JsonPropertyName("cep")]
        public string? Cep { get; set; }

        /// <summary>
        /// Read as a nullable number; the leading zeros are put back by the D7 formatting above.
        /// </summary>
        [JsonPropertyName("codigo_municipio_ibge")]
        public int? CodigoMunicipioIbge { get; set; }

        [JsonPropertyName("descricao_situacao_cadastral")]
        public string? DescricaoSituacaoCadastral { get; set; }
    }
}
