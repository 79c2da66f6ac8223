/*
 * Pairs an NBS code with its description.
 */
namespace Veldatec.Nfse.Application.DTOs;

public sealed record NbsItemDto(string Codigo, string Descricao)
{
    /// <summary>
    /// With a blank or whitespace description the label is just the code.
    /// </summary>
    public string Rotulo => string.IsNullOrWhiteSpace(Descricao) ? Codigo : $"{Codigo} — {Descricao}";
}
