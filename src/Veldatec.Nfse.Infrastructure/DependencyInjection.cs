/*
 * Registers the infrastructure services for dependency injection from configuration: the data
 * folder, the database provider and connection, repositories, security and license stores, the
 * document lookup HTTP client, the NFS-e gateways and the invoice application service. Settings
 * are read once here. The app data paths object built at this point is registered as a singleton
 * and also captured by the database options, so the default SQLite file sits in the same folder.
 * Call it once at startup; application-layer services are added through AddApplication near the
 * end.
 */
using System.IO;
using Veldatec.Nfse.Application;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Nfse;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Services;
using Veldatec.Nfse.Infrastructure.Cadastro;
using Veldatec.Nfse.Infrastructure.Licensing;
using Veldatec.Nfse.Infrastructure.Logging;
using Veldatec.Nfse.Infrastructure.Nfse;
using Veldatec.Nfse.Infrastructure.Persistence;
using Veldatec.Nfse.Infrastructure.Persistence.Repositories;
using Veldatec.Nfse.Infrastructure.Security;
using Veldatec.Nfse.Infrastructure.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Veldatec.Nfse.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Any provider value other than PostgreSQL selects SQLite, including a misspelled one; the
        // comparison ignores case.
        var provider = configuration["Database:Provider"] ?? "Sqlite";
        var connectionString = configuration.GetConnectionString("Default");
        var appDataOverride = configuration["Storage:AppDataPath"];
        // A blank override, including whitespace only, counts as absent and keeps the default
        // folder under local application data.
        var appPaths = string.IsNullOrWhiteSpace(appDataOverride) ? new WindowsAppDataPaths() : new WindowsAppDataPaths(appDataOverride);
        services.AddSingleton<IAppDataPaths>(appPaths);
        services.AddSingleton<IAppErrorLogger, FileDailyAppErrorLogger>();

        // Both the context and its options are scoped, so this lambda runs for each scope that
        // needs a context and each context gets fresh options.
        services.AddDbContext<AppDbContext>(options =>
        {
            if (string.Equals(provider, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                // Without a Default connection string, a built-in local server connection is used.
                options.UseNpgsql(connectionString ?? "Host=localhost;Port=5432;Database=veldatec_nfse;Username=postgres;Password=postgres");
            }
            else
            {
                // For SQLite the setting may be a full connection string or a bare file path; when
                // missing, the data folder's database file is used.
                var caminho = connectionString;
                if (string.IsNullOrWhiteSpace(caminho))
                {
                    caminho = appPaths.CaminhoSqlite;
                }

                // A bare path gets its folder created, since SQLite creates the file but not
                // missing directories, and is then prefixed. For example, C:\Dados\nfse.db creates
                // C:\Dados and becomes Data Source=C:\Dados\nfse.db. A string already starting
                // with Data Source= is passed through unchanged.
                if (!caminho.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                {
                    var pasta = Path.GetDirectoryName(caminho);
                    if (!string.IsNullOrWhiteSpace(pasta))
                    {
                        Directory.CreateDirectory(pasta);
                    }

                    caminho = $"Data Source={caminho}";
                }

                options.UseSqlite(caminho);
            }
        }, contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IUsuarioRepository, UsuarioRepository>();
        services.AddScoped<IClienteRepository, ClienteRepository>();
        services.AddScoped<IPrestadorConfigRepository, PrestadorConfigRepository>();
        services.AddScoped<INotaFiscalRepository, NotaFiscalRepository>();
        services.AddScoped<IServicoCatalogoRepository, ServicoCatalogoRepository>();
        services.AddScoped<IUsuarioPrestadorRepository, UsuarioPrestadorRepository>();
        services.AddScoped<IAuditoriaRepository, AuditoriaRepository>();

        services.AddSingleton<IPasswordHasher, BcryptPasswordHasher>();
        // One CurrentUser instance holds the logged-in identity for the whole process, and each
        // scoped AppDbContext reads it when recording audit events.
        services.AddSingleton<ICurrentUser, CurrentUser>();
        services.AddSingleton<ICertificadoStorage, DpapiCertificadoStorage>();
        services.AddSingleton<ILicenseStore, WindowsRegistryLicenseStore>();
        services.AddSingleton<ITrialClockStore, DpapiTrialClockStore>();
        // The factory builds the verifier on first resolution, and that instance is reused
        // afterwards.
        services.AddSingleton<ILicenseVerifier>(_ => RsaLicenseCodec.CreateVerifier());

        // Typed HTTP client for document lookups; requests give up after 12 seconds.
        services.AddHttpClient<ICadastroDocumentoConsulta, BrasilApiCadastroConsulta>(client =>
        {
            client.BaseAddress = new Uri("https://brasilapi.com.br/");
            client.Timeout = TimeSpan.FromSeconds(12);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VELDATEC-NFSe-Desktop/1.0");
        });

        // Only the router is exposed as INfseGateway. The mock and national gateways are
        // registered under their own concrete types, the mock as a singleton and the national one
        // per scope.
        services.AddSingleton<MockNfseGateway>();
        services.AddSingleton<IDanfseGenerator, DirectionDanfseGenerator>();
        services.AddScoped<SefinNacionalNfseGateway>();
        services.AddScoped<INfseGateway, NfseGatewayRouter>();
        services.AddApplication();

        var pdfPath = configuration["Storage:PdfPath"];
        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            // This default sits under local application data and does not follow
            // Storage:AppDataPath.
            pdfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mk3Nfse", "pdfs");
        }

        // A factory is needed because the PDF folder is a plain string the container cannot
        // supply. Each scope's service shares that scope's repositories and unit of work.
        services.AddScoped(sp => new NotaFiscalAppService(
            sp.GetRequiredService<INotaFiscalRepository>(),
            sp.GetRequiredService<IClienteRepository>(),
            sp.GetRequiredService<IPrestadorConfigRepository>(),
            sp.GetRequiredService<IUsuarioRepository>(),
            sp.GetRequiredService<IServicoCatalogoRepository>(),
            sp.GetRequiredService<INfseGateway>(),
            sp.GetRequiredService<ICurrentUser>(),
            sp.GetRequiredService<IUnitOfWork>(),
            sp.GetRequiredService<PrestadorAcesso>(),
            sp.GetRequiredService<IAppErrorLogger>(),
            sp.GetRequiredService<IDanfseGenerator>(),
            pdfPath));

        return services;
    }
}
