/*
 * Drives the login screen. EntrarAsync clears the last error, keeps Carregando true while the auth
 * service checks Login and Senha, then shows a failure inline and as a toast. On success it raises
 * LoginSucceeded with the returned user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Autenticação obrigatória antes das demais funcionalidades.</summary>
public partial class LoginViewModel(AuthAppService auth, NotificacaoService toasts) : ObservableObject
{
    /// <summary>
    /// The login field starts prefilled with "admin".
    /// </summary>
    [ObservableProperty] private string _login = "admin";
    [ObservableProperty] private string _senha = string.Empty;
    [ObservableProperty] private string? _erro;
    [ObservableProperty] private bool _carregando;

    public event Action<UsuarioDto>? LoginSucceeded;

    [RelayCommand]
    private async Task EntrarAsync()
    {
        Erro = null;
        Carregando = true;
        try
        {
            var r = await auth.LoginAsync(new LoginRequest(Login, Senha));
            if (!r.Sucesso)
            {
                Erro = r.Erro;
                // Falls back to a fixed message when the service gives no error text.
                toasts.Erro(r.Erro ?? "Login ou senha inválidos.");
                return;
            }

            LoginSucceeded?.Invoke(r.Valor);
        }
        finally
        {
            // Runs on the early failure return and if LoginAsync throws, so the loading state
            // never stays stuck.
            Carregando = false;
        }
    }
}
