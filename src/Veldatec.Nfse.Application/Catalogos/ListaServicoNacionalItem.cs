using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Application.Catalogos;

/// <summary>
/// Um item da lista nacional: código de tributação nacional de 6 dígitos (item, subitem e
/// desdobramento da LC 116), descrição e os códigos NBS correlacionados.
/// </summary>
public sealed record ListaServicoNacionalItem(string Codigo, string Descricao, IReadOnlyList<NbsItemDto> Nbs);
