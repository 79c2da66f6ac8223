/*
 * Holds the state of the license activation screen. At construction and after each successful
 * activation it reads the license status from the license service and copies it into observable
 * fields, turning the situation enum into a fixed label. The Ativar command submits the typed key.
 * On failure it shows the error inline and as a toast. On success it clears the key, refreshes the
 * status and raises AtivacaoConcluida only if the refreshed status is valid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>Ativação da licença (bloqueio do trial/expirada).</summary>
public partial class LicencaViewModel : ObservableObject
{
    private readonly LicenseAppService _license;
    private readonly NotificacaoService _toasts;

    [ObservableProperty] private string _chave = string.Empty;
    [ObservableProperty] private string? _mensagem;

    [ObservableProperty] private string _situacaoTexto = string.Empty;
    [ObservableProperty] private string? _titular;
    [ObservableProperty] private string? _cnpj;
    [ObservableProperty] private string? _validadeTexto;
    [ObservableProperty] private bool _podeAtivar;
    [ObservableProperty] private bool _estaValida;

    /// <summary>
    /// Computed with no backing field, so bindings see it change only because OnPodeAtivarChanged
    /// raises its notification.
    /// </summary>
    public bool MostrarPedidoAdmin => !PodeAtivar;

    /// <summary>Disparado quando a licença passa a ser válida (entrada no app).</summary>
    public event Action? AtivacaoConcluida;

    public LicencaViewModel(LicenseAppService license, NotificacaoService toasts)
    {
        _license = license;
        _toasts = toasts;
        // Loading the status here lets the screen show the current situation before any command
        // runs.
        AtualizarStatus();
    }

    public void AtualizarStatus()
    {
        var status = _license.ObterStatus();
        EstaValida = status.EstaValida;
        PodeAtivar = status.PodeAtivar;
        // Any situation not matched above shows as "Sem licença".
        SituacaoTexto = status.Situacao switch
        {
            LicenseSituacao.Valida => "Licença ativa",
            LicenseSituacao.Trial => "Avaliação de 15 dias",
            LicenseSituacao.TrialExpirado => "Avaliação encerrada",
            LicenseSituacao.Expirada => "Licença vencida",
            LicenseSituacao.Invalida => "Licença inválida",
            _ => "Sem licença",
        };
        Mensagem = status.Mensagem;
        Titular = status.Titular;
        Cnpj = status.Cnpj;
        // Null when the status has no ValidaAte, which leaves the validity text empty.
        ValidadeTexto = status.ValidaAte?.ToString("dd/MM/yyyy");
    }

    [RelayCommand]
    private void Ativar()
    {
        var r = _license.Ativar(new AtivarLicenseRequest(Chave));
        if (!r.Sucesso)
        {
            Mensagem = r.Erro;
            // The toast falls back to a fixed text when the service fails without giving an error
            // message, while the inline Mensagem stays null.
            _toasts.Erro(r.Erro ?? "Não foi possível ativar a licença.");
            return;
        }

        Chave = string.Empty;
        // AtualizarStatus sets Mensagem from the status, so the success text must be assigned
        // after it or it would be overwritten.
        AtualizarStatus();
        Mensagem = "Licença ativada.";
        _toasts.Sucesso(Mensagem);

        // Activation can succeed while the refreshed status is still not valid, so the entry event
        // waits for EstaValida.
        if (EstaValida)
        {
            AtivacaoConcluida?.Invoke();
        }
    }

    partial void OnPodeAtivarChanged(bool value) => OnPropertyChanged(nameof(MostrarPedidoAdmin));
}
