/*
 * Declares one asynchronous save of pending changes that returns an integer.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
