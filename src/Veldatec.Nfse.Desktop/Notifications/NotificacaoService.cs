/*
 * Keeps the list of on-screen toasts that the UI binds to. Sucesso and Erro build a trimmed item,
 * and Erro also logs the message first. Mostrar puts the new item at the top and trims the list.
 * It then starts a timer that closes the item later. Every change to Itens goes through NoUi so
 * that it runs on the WPF dispatcher thread.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Desktop.Notifications;

public sealed class NotificacaoService : ObservableObject
{
    private readonly IAppErrorLogger _logger;

    /// <summary>
    /// Points to the most recently constructed instance, so code without injection can still reach
    /// a service.
    /// </summary>
    public static NotificacaoService? Current { get; private set; }

    public ObservableCollection<NotificacaoItem> Itens { get; } = new();

    public NotificacaoService(IAppErrorLogger logger)
    {
        _logger = logger;
        Current = this;
    }

    public void Sucesso(string mensagem) => Mostrar(
        NotificacaoTipo.Sucesso,
        "Sucesso",
        mensagem);

    public void Erro(string mensagem)
    {
        if (!string.IsNullOrWhiteSpace(mensagem))
        {
            _logger.Log(
                mensagem.Trim(),
                contexto: "UI.Erro");
        }

        Mostrar(
            NotificacaoTipo.Erro,
            "Erro",
            mensagem);
    }

    public void Fechar(NotificacaoItem item)
    {
        NoUi(() => Itens.Remove(item));
    }

    private void Mostrar(
        NotificacaoTipo tipo,
        string titulo,
        string mensagem)
    {
        // Blank messages are dropped here, so an Erro call with blank text neither logs nor shows
        // anything.
        if (string.IsNullOrWhiteSpace(mensagem)) return;

        var item = new NotificacaoItem(
            tipo,
            titulo,
            mensagem.Trim());

        NoUi(() =>
        {
            Itens.Insert(0, item);

            // Newest toasts sit at index 0 and at most four stay visible. A fifth insert pushes
            // the oldest, now at index 4, out of the list.
            while (Itens.Count > 4)
                Itens.RemoveAt(Itens.Count - 1);
        });

        // The timer is not awaited: errors stay for 8 seconds and other toasts for 5. If the cap
        // or a manual close already removed the item, the later Remove finds nothing to remove.
        _ = FecharDepoisAsync(
            item,
            tipo == NotificacaoTipo.Erro ? 8 : 5);
    }

    private async Task FecharDepoisAsync(
        NotificacaoItem item,
        int segundos)
    {
        await Task.Delay(TimeSpan.FromSeconds(segundos));
        Fechar(item);
    }

    private static void NoUi(Action acao)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        // With no WPF application dispatcher, or when already on the UI thread, the action runs
        // inline. Otherwise Invoke blocks the caller until the UI thread has run it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            acao();
            return;
        }

        dispatcher.Invoke(acao);
    }
}
