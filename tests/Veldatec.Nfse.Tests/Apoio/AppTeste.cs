using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Infrastructure;
using Veldatec.Nfse.Infrastructure.Persistence;

namespace Veldatec.Nfse.Tests.Apoio;

/// <summary>
/// The program composed as App composes it (AddInfrastructure plus the database start), on SQLite
/// in a temporary folder unless other settings are given; only the three Windows-only services are
/// replaced by the doubles above.
/// </summary>
public sealed class AppTeste : IDisposable
{
    private readonly ServiceProvider _raiz;
    private readonly IServiceScope _escopo;

    public string Pasta { get; }
    public LicencaEmMemoria Licenca { get; } = new();
    public RelogioTrialEmMemoria Trial { get; } = new();
    public CertificadoEmMemoria Certificados { get; }

    private AppTeste(string pasta, IDictionary<string, string?> config)
    {
        Pasta = pasta;
        Certificados = new CertificadoEmMemoria(Path.Combine(pasta, "certs"));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(config).Build();
        var services = new ServiceCollection().AddInfrastructure(configuration);
        services.AddSingleton<ILicenseStore>(Licenca);
        services.AddSingleton<ITrialClockStore>(Trial);
        services.AddSingleton<ICertificadoStorage>(Certificados);
        _raiz = services.BuildServiceProvider();
        _escopo = _raiz.CreateScope();
    }

    public static async Task<AppTeste> CriarAsync(IDictionary<string, string?>? config = null)
    {
        var pasta = Path.Combine(Path.GetTempPath(), "veldatec-testes", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        config ??= new Dictionary<string, string?>
        {
            ["Database:Provider"] = "Sqlite",
            ["ConnectionStrings:Default"] = Path.Combine(pasta, "nfse.db"),
        };
        config["Storage:AppDataPath"] = pasta;
        config["Storage:PdfPath"] = Path.Combine(pasta, "pdfs");
        var app = new AppTeste(pasta, config);
        await DatabaseInitializer.InicializarAsync(app._raiz);
        return app;
    }

    /// <summary>From one long-lived scope, as the windows get their services.</summary>
    public T Obter<T>() where T : notnull => _escopo.ServiceProvider.GetRequiredService<T>();

    /// <summary>A fresh scope (new DbContext), to read what was really saved.</summary>
    public IServiceScope NovoEscopo() => _raiz.CreateScope();

    /// <summary>Signs in as the first administrator and replaces the initial password.</summary>
    public async Task<UsuarioDto> EntrarComoAdminAsync()
    {
        var auth = Obter<AuthAppService>();
        var login = await auth.LoginAsync(new LoginRequest("admin", SenhaInicial.Valor));
        Assert.True(login.Sucesso, login.Erro);
        var troca = await auth.AlterarSenhaInicialAsync(new AlterarSenhaInicialRequest("Nova@Senha1", "Nova@Senha1"));
        Assert.True(troca.Sucesso, troca.Erro);
        return login.Valor!;
    }

    public void Dispose()
    {
        _escopo.Dispose();
        _raiz.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}
