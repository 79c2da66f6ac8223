/*
 * Pairs a nullable Guid Id with its Rotulo display text, as one option in a filter list.
 */
namespace Veldatec.Nfse.Desktop.ViewModels;

public sealed record PrestadorFiltroItem(Guid? Id, string Rotulo);
