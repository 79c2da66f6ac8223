using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Desktop.Notifications;
using Veldatec.Nfse.Desktop.Theming;
using Veldatec.Nfse.Desktop.Updates;
using Veldatec.Nfse.Desktop.ViewModels;
using Veldatec.Nfse.Desktop.Views;
using Veldatec.Nfse.Infrastructure;
using Veldatec.Nfse.Infrastructure.Persistence;
using Velopack;

namespace Veldatec.Nfse.Desktop;

/// <summary>
/// Composes the container from appsettings.json, prepares the database and opens the login.
/// Each opening of the login window gets a scope of its own, which it hands on to the password change;
/// MainWindow gives each screen's view model a scope of its own.
/// </summary>
public partial class App : System.Windows.Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        VelopackApp.Build().Run();
        base.OnStartup(e);

        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        var services = new ServiceCollection().AddInfrastructure(configuration);
        services.AddSingleton<NotificacaoService>();
        services.AddSingleton<NavegacaoDesktop>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<AlterarSenhaViewModel>();
        services.AddTransient<LicencaViewModel>();
        services.AddTransient<EmitirNotaViewModel>();
        services.AddTransient<NotasViewModel>();
        services.AddTransient<ClientesViewModel>();
        services.AddTransient<ServicosViewModel>();
        services.AddTransient<ConfiguracoesViewModel>();
        services.AddTransient<OperadoresViewModel>();
        services.AddTransient<AuditoriaViewModel>();
        services.AddTransient<SobreViewModel>();
        services.AddTransient<LoginWindow>();
        services.AddTransient<AlterarSenhaWindow>();
        services.AddTransient<LicencaWindow>();
        services.AddTransient<MainWindow>();
        Services = services.BuildServiceProvider();

        await DatabaseInitializer.InicializarAsync(Services);
        ThemeService.Current.Initialize();
        Services.CreateScope().ServiceProvider.GetRequiredService<LoginWindow>().Show();
        _ = AtualizadorDesktop.AplicarSeDisponivelAsync();
    }
}
