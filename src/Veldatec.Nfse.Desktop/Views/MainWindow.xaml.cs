using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Desktop.Theming;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

/// <summary>
/// Janela principal: menu lateral, a tela escolhida e os avisos. Cada tela recebe um ViewModel
/// novo, de um escopo próprio do container, a cada abertura, então recarrega seus dados.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AuthAppService _auth;
    private readonly NotificacaoService _notificacoes;
    private readonly NavegacaoDesktop _navegacao;

    public MainWindow(
        AuthAppService auth,
        ICurrentUser usuario,
        NotificacaoService notificacoes,
        NavegacaoDesktop navegacao)
    {
        InitializeComponent();
        _auth = auth;
        _notificacoes = notificacoes;
        _navegacao = navegacao;

        UsuarioTexto.Text = usuario.Nome;
        Notificacoes.ItemsSource = _notificacoes.Itens;

        _navegacao.SubstituicaoSolicitada += OnSubstituicaoSolicitada;
        // NavegacaoDesktop outlives this window, so a window closed by sign-out stops listening.
        Closed += (_, _) => _navegacao.SubstituicaoSolicitada -= OnSubstituicaoSolicitada;

        Mostrar("Emitir");
    }

    private void Menu_OnClick(object sender, RoutedEventArgs e)
        => Mostrar((string)((Button)sender).Tag);

    private void Mostrar(string tela) => Conteudo.Content = tela switch
    {
        "Emitir" => new EmitirNotaView { DataContext = NovaTela<EmitirNotaViewModel>() },
        "Notas" => new NotasView { DataContext = NovaTela<NotasViewModel>() },
        "Clientes" => new ClientesView { DataContext = NovaTela<ClientesViewModel>() },
        "Servicos" => new ServicosView { DataContext = NovaTela<ServicosViewModel>() },
        "Configuracoes" => new ConfiguracoesView { DataContext = NovaTela<ConfiguracoesViewModel>() },
        "Operadores" => new OperadoresView { DataContext = NovaTela<OperadoresViewModel>() },
        "Auditoria" => new AuditoriaView { DataContext = NovaTela<AuditoriaViewModel>() },
        _ => new SobreView { DataContext = NovaTela<SobreViewModel>() },
    };

    // Each screen gets its own scope, so its DbContext and repositories are not shared with other
    // screens. The scope is not disposed, since a command may still be running (an emission must
    // save the gateway's answer); it goes with the screen.
    private static T NovaTela<T>() where T : notnull
        => App.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    // Pedido da tela de notas: abre a emissão já preparada para substituir a nota escolhida.
    private async void OnSubstituicaoSolicitada(NotaFiscalDto nota)
    {
        var emissao = NovaTela<EmitirNotaViewModel>();
        Conteudo.Content = new EmitirNotaView { DataContext = emissao };
        await emissao.PrepararSubstituicaoAsync(nota);
    }

    private void Sidebar_OnClick(object sender, RoutedEventArgs e)
        => ThemeService.Current.SetSidebarExpanded(!ThemeService.Current.SidebarExpanded);

    private void ToggleTheme_OnClick(object sender, RoutedEventArgs e)
        => ThemeService.Current.Toggle();

    private void FecharNotificacao_OnClick(object sender, RoutedEventArgs e)
        => _notificacoes.Fechar((NotificacaoItem)((FrameworkElement)sender).DataContext);

    // Sai da sessão e volta ao login, num escopo novo; o login é mostrado antes do Close para o app
    // não encerrar.
    private void Sair_OnClick(object sender, RoutedEventArgs e)
    {
        _auth.Logout();
        NovaTela<LoginWindow>().Show();
        Close();
    }
}
