using System.Windows;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

/// <summary>
/// Janela de ativação da licença. Aberta pelo login quando a licença está ausente ou vencida.
/// </summary>
public partial class LicencaWindow : Window
{
    private readonly LicencaViewModel _viewModel;

    public LicencaWindow(LicencaViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        _viewModel.AtivacaoConcluida += OnAtivacaoConcluida;
        // Unsubscribing on close stops a later AtivacaoConcluida from setting DialogResult on a
        // window that has already closed.
        Closed += (_, _) => _viewModel.AtivacaoConcluida -= OnAtivacaoConcluida;
    }

    private void OnAtivacaoConcluida()
    {
        DialogResult = true;
        Close();
    }

    // "Continuar" só confirma quando a licença ficou válida.
    private void Continuar_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.EstaValida)
            DialogResult = true;
        Close();
    }

    private void Fechar_OnClick(object sender, RoutedEventArgs e)
    {
        // False whenever the licence is still invalid, so LoginWindow stays on the login screen.
        DialogResult = _viewModel.EstaValida;
        Close();
    }
}
