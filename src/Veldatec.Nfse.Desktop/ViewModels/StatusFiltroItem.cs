/*
 * Pairs a nullable StatusNota value with its Rotulo display text, as one option in a filter list.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

public sealed record StatusFiltroItem(StatusNota? Valor, string Rotulo);
