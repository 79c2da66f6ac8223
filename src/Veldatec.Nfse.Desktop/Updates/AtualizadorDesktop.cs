using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace Veldatec.Nfse.Desktop.Updates;

/// <summary>
/// Atualiza o aplicativo pelo feed do Velopack: verifica, baixa e aplica o
/// pacote e reinicia sozinho, com uma tela de aviso por cima do app.
///
/// Roda em background no início e em silêncio: best effort, nunca
/// derruba nem atrasa a abertura quando não há rede ou quando o app não
/// foi instalado pelo Velopack (o IsInstalled protege na execução avulsa).
/// </summary>
public static class AtualizadorDesktop
{
    /// <summary>
    /// Feed estático do Velopack na raiz pública de downloads.
    /// </summary>
    public const string FeedUrl = "https://updates.example/downloads/nfse";

    public static async Task AplicarSeDisponivelAsync()
    {
        // Declared outside the try so the manager and update found during the check are reused for
        // the download after the try closes.
        UpdateManager mgr;
        UpdateInfo? update;
        try
        {
            mgr = new UpdateManager(FeedUrl);
            // Returns before any network call when the app runs outside a Velopack install.
            if (!mgr.IsInstalled) return;
            update = await mgr.CheckForUpdatesAsync();
        }
        catch
        {
            return; // sem rede/feed: segue o app normalmente
        }

        // A null result means the feed has nothing newer, so no window is shown and startup
        // carries on untouched.
        if (update is null) return;

        var janela = new Views.AtualizandoWindow();
        janela.Show();
        // Deixa a tela desenhar antes do trabalho pesado começar.
        await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

        try
        {
            await mgr.DownloadUpdatesAsync(update);
            // The notice window is closed before the restart call, which ends this process.
            janela.Close();
            // Encerra o app atual, aplica o pacote e abre a versão nova.
            mgr.ApplyUpdatesAndRestart(update);
        }
        catch
        {
            // A failed download only removes the notice; the app keeps running on the current
            // version.
            janela.Close();
        }
    }
}
