using System.Windows;
using System.Windows.Controls;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

/// <summary>
/// Troca obrigatória da senha provisória. Fecha com DialogResult true só depois da alteração.
/// </summary>
public partial class AlterarSenhaWindow : Window
{
    private readonly AlterarSenhaViewModel _viewModel;

    public AlterarSenhaWindow(AlterarSenhaViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        _viewModel.SenhaAlterada += OnSenhaAlterada;
        Closed += (_, _) => _viewModel.SenhaAlterada -= OnSenhaAlterada;
    }

    // PasswordBox.Password cannot be data-bound, so each change is copied to the view model here.
    private void NovaSenhaBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.NovaSenha = ((PasswordBox)sender).Password;

    private void ConfirmacaoBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Confirmacao = ((PasswordBox)sender).Password;

    private void OnSenhaAlterada() => DialogResult = true;
}
