using System.Text.Json;
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Application.Catalogos;

/// <summary>
/// Lista nacional de serviços (LC 116 com os códigos NBS correlacionados), lida uma vez do arquivo
/// embutido no assembly.
/// </summary>
public sealed class ListaServicoNacionalCatalog
{
    private const string Recurso = "lista-servicos-nacional.json";

    private readonly Dictionary<string, ListaServicoNacionalItem> _porCodigo;

    public ListaServicoNacionalCatalog()
    {
        using var stream = typeof(ListaServicoNacionalCatalog).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException($"Recurso {Recurso} não encontrado.");
        var arquivo = JsonSerializer.Deserialize<Arquivo>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException($"Recurso {Recurso} vazio.");

        Fonte = arquivo.Fonte;
        Servicos = arquivo.Servicos
            .Select(s => new ListaServicoNacionalItem(s.Codigo, s.Descricao,
                s.Nbs.Select(n => new NbsItemDto(n.Codigo, n.Descricao)).ToList()))
            .ToList();
        _porCodigo = Servicos.ToDictionary(s => s.Codigo);
    }

    public IReadOnlyList<ListaServicoNacionalItem> Servicos { get; }

    public string Fonte { get; }

    /// <summary>
    /// Accepts the subitem as "01.04" (read as its first split, 010401) or the full code "010401";
    /// an unknown code gives an empty list.
    /// </summary>
    public IReadOnlyList<NbsItemDto> ListarNbs(string? codigo)
    {
        var digitos = new string((codigo ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digitos.Length == 4)
            digitos += "01";

        return _porCodigo.TryGetValue(digitos, out var item) ? item.Nbs : Array.Empty<NbsItemDto>();
    }

    /// <summary>Só os dígitos do código NBS; null quando não há nenhum.</summary>
    public static string? NormalizarNbs(string? codigo)
    {
        var digitos = new string((codigo ?? string.Empty).Where(char.IsDigit).ToArray());
        return digitos.Length == 0 ? null : digitos;
    }

    private sealed record Arquivo(string Fonte, List<ServicoArquivo> Servicos);

    private sealed record ServicoArquivo(string Codigo, string Descricao, List<NbsArquivo> Nbs);

    private sealed record NbsArquivo(string Codigo, string Descricao);
}
