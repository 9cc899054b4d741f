/*
 * Looks up accounts for a set of ids in one asynchronous call.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Application.Bookings;

public interface IAccountCatalog
{
    Task<IReadOnlyList<Account>> FindByIdsAsync(
        IEnumerable<Guid> ids,CancellationToken cancellationToken);
}
