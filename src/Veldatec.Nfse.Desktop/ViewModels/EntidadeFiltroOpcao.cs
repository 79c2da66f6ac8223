namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>
/// Valor is the stored entity name (empty for all entities); Rotulo is what the filter shows.
/// </summary>
public sealed record EntidadeFiltroOpcao(string Valor, string Rotulo);
