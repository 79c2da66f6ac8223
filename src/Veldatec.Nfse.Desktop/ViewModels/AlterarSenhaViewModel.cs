/*
 * Backs the initial-password change form. Its command sends the new password and the confirmation
 * to the auth service. A failure shows up both inline and as an error toast. On success it shows a
 * success toast and raises SenhaAlterada for whatever hosts the form.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;

namespace Veldatec.Nfse.Desktop.ViewModels;

public partial class AlterarSenhaViewModel : ObservableObject
{
    private readonly AuthAppService _auth;
    private readonly NotificacaoService _toasts;

    [ObservableProperty] private string _novaSenha = string.Empty;
    [ObservableProperty] private string _confirmacao = string.Empty;
    [ObservableProperty] private string? _mensagem;
    [ObservableProperty] private bool _salvando;

    public event Action? SenhaAlterada;

    public AlterarSenhaViewModel(AuthAppService auth, NotificacaoService toasts)
    {
        _auth = auth;
        _toasts = toasts;
    }

    [RelayCommand]
    private async Task ConfirmarAsync()
    {
        // The old inline error is cleared before each attempt. Salvando stays true during the call
        // and is reset in finally, even if the call throws.
        Mensagem = null;
        Salvando = true;

        try
        {
            var result = await _auth.AlterarSenhaInicialAsync(
                new AlterarSenhaInicialRequest(NovaSenha, Confirmacao));

            if (!result.Sucesso)
            {
                Mensagem = result.Erro;
                // A null Erro leaves the inline message empty, but the toast still falls back to a
                // fixed text.
                _toasts.Erro(result.Erro ?? "Não foi possível alterar a senha.");
                return;
            }

            _toasts.Sucesso("Senha alterada. Use-a nos próximos acessos.");
            // Raised only on success and after the toast, so listeners can close the form or move
            // on.
            SenhaAlterada?.Invoke();
        }
        finally
        {
            Salvando = false;
        }
    }
}
