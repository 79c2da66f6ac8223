using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Infrastructure.Persistence;

/// <summary>Database start shared by the program and the tests.</summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// Creates the schema when it is missing (no migrations) and, while no user exists, adds the
    /// first administrator "admin" with the initial password, who must change it at first login.
    /// </summary>
    public static async Task InicializarAsync(IServiceProvider services, CancellationToken ct = default)
    {
        await using var escopo = services.CreateAsyncScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        await db.Database.EnsureCreatedAsync(ct);

        if (await db.Usuarios.AnyAsync(ct))
            return;

        var hasher = escopo.ServiceProvider.GetRequiredService<IPasswordHasher>();
        db.Usuarios.Add(new Usuario("Administrador", "admin", hasher.Hash(SenhaInicial.Valor), PapelUsuario.Admin, deveAlterarSenha: true));
        await db.SaveChangesAsync(ct);
    }
}
