using CommunityToolkit.Mvvm.ComponentModel;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>
/// Item da lista de seleção de prestador (exige propriedade observável para o checkbox).
/// </summary>
public partial class PrestadorSelecaoItem(Guid id, string rotulo, bool selecionado) : ObservableObject
{
    /// <summary>
    /// Id and Rotulo are get-only, so only the checked state can change after construction.
    /// </summary>
    public Guid Id { get; } = id;

    public string Rotulo { get; } = rotulo;

    /// <summary>
    /// The source generator creates a public Selecionado property from this field that raises
    /// PropertyChanged, so a bound checkbox updates.
    /// </summary>
    [ObservableProperty]
    private bool _selecionado = selecionado;
}
