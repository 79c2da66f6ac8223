/*
 * EF Core context for users, clients, provider settings, invoices, the service catalog,
 * user-provider links and audit events, which adds audit rows for tracked changes on every save.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Veldatec.Nfse.Infrastructure.Persistence;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Read at each save rather than at construction, so the user logged in at save time is the one
    /// recorded.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public AppDbContext(DbContextOptions<AppDbContext> options, ICurrentUser currentUser) : base(options)
    {
        _currentUser = currentUser;
    }

    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<PrestadorConfig> PrestadorConfigs => Set<PrestadorConfig>();
    public DbSet<NotaFiscalServico> NotasFiscais => Set<NotaFiscalServico>();
    public DbSet<ServicoCatalogo> ServicosCatalogo => Set<ServicoCatalogo>();
    public DbSet<UsuarioPrestador> UsuarioPrestadores => Set<UsuarioPrestador>();
    public DbSet<AuditoriaEvento> AuditoriaEventos => Set<AuditoriaEvento>();

    /// <summary>
    /// The parameterless SaveChanges forwards to this overload, so both paths add audit events
    /// first and write them in the same save.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        RegistrarAuditoria();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        RegistrarAuditoria();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Picks up every entity configuration class in this assembly, so a new mapping needs no
        // edit here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
        base.OnModelCreating(modelBuilder);
    }

    private void RegistrarAuditoria()
    {
        // Changes are captured before the audit rows are added, so those rows are not part of this
        // snapshot. The user fields may be null when no one is logged in.
        var eventos = AuditoriaChangeCapture.Capturar(ChangeTracker, _currentUser.UsuarioId, _currentUser.Login, _currentUser.Nome);
        if (eventos.Count > 0)
            AuditoriaEventos.AddRange(eventos);
    }
}
