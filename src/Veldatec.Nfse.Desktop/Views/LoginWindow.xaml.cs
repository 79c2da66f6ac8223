using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Theming;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly IServiceProvider _services;

    // Resolved from a scope of its own at each opening (services is that scope's provider); the
    // scope goes with the window and is not disposed under a running command.
    public LoginWindow(LoginViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        DataContext = _viewModel;

        _viewModel.LoginSucceeded += OnLoginSucceeded;
        Closed += (_, _) => _viewModel.LoginSucceeded -= OnLoginSucceeded;
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each change is copied to the view model here.
    /// </summary>
    private void SenhaBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Senha = ((PasswordBox)sender).Password;

    // Autenticou: força a troca de senha quando a conta está na senha provisória; exige licença válida
    // (abrindo a ativação quando preciso); depois abre a MainWindow pela DI.
    private void OnLoginSucceeded(UsuarioDto usuario)
    {
        if (usuario.DeveAlterarSenha)
        {
            // From the login's own scope, so the change reads the user as this sign-in did.
            var troca = _services.GetRequiredService<AlterarSenhaWindow>();
            troca.Owner = this;
            if (troca.ShowDialog() != true)
            {
                // Fechou a troca sem alterar a senha → desloga e mantém a tela de login aberta.
                using var scopeLogout = App.Services.CreateScope();
                scopeLogout.ServiceProvider.GetRequiredService<AuthAppService>().Logout();
                return;
            }
        }

        using var scope = App.Services.CreateScope();
        if (!scope.ServiceProvider.GetRequiredService<LicenseAppService>().ObterStatus().EstaValida)
        {
            var licenca = App.Services.GetRequiredService<LicencaWindow>();
            licenca.Owner = this;
            // Anything but a confirmed activation keeps the login window open and the shell
            // unopened.
            if (licenca.ShowDialog() != true)
                return;
        }

        var shell = App.Services.GetRequiredService<MainWindow>();
        // The shell is shown before Close so that, under the default last-window shutdown mode,
        // the application does not exit.
        shell.Show();
        Close();
    }

    private void Logo_OnClick(object sender, MouseButtonEventArgs e)
        => Process.Start(new ProcessStartInfo("https://empresa.example/pt") { UseShellExecute = true });

    private void ToggleTheme_OnClick(object sender, RoutedEventArgs e)
        => ThemeService.Current.Toggle();

    private void Sobre_OnClick(object sender, RoutedEventArgs e)
        => new SobreWindow { Owner = this }.ShowDialog();
}
