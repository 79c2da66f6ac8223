using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Persistence;

/// <summary>
/// One save over the scoped context, so everything the repositories staged in the scope is
/// committed together, with its audit rows.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly AppDbContext _db;
    public UnitOfWork(AppDbContext db) => _db = db;

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _db.SaveChangesAsync(cancellationToken);
}
