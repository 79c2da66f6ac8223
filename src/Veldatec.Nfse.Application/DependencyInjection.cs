/*
 * Registers the application layer's services with the dependency injection container and returns
 * the same collection, so calls can be chained. The lifetime of each registration decides how
 * instances are shared.
 */
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Catalogos;
using Veldatec.Nfse.Application.Services;

namespace Veldatec.Nfse.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // As a singleton, one catalog instance is shared by every request, while the scoped
        // services below get one instance per scope.
        services.AddSingleton<ListaServicoNacionalCatalog>();
        services.AddScoped<AuthAppService>();
        services.AddScoped<ClienteAppService>();
        services.AddScoped<PrestadorAcesso>();
        services.AddScoped<PrestadorAppService>();
        services.AddScoped<ServicoAppService>();
        services.AddScoped<AuditoriaAppService>();
        // Transient: a new instance is built on each resolution.
        services.AddTransient<LicenseAppService>();
        return services;
    }
}
