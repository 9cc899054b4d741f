using RenmeVik.Application.Bookings;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Infrastructure.Persistence;

/// <summary>
/// Reads accounts of any company; the booking service itself rejects accounts of another company
/// or inactive ones.
/// </summary>
public sealed class SqliteAccountCatalog : IAccountCatalog
{private IDbContextFactory<LedgerDbContext> contextFactory;
public SqliteAccountCatalog(IDbContextFactory<LedgerDbContext> factory){contextFactory=factory;}
public async Task<IReadOnlyList<Account>> FindByIdsAsync(IEnumerable<Guid> ids,CancellationToken ct)
{Guid[] wanted=ids.Distinct().ToArray();await using LedgerDbContext db=await contextFactory.CreateDbContextAsync(ct);
List<AccountRow> rows=await db.Accounts.AsNoTracking().Where(x=>wanted.Contains(x.Id)).ToListAsync(ct);
return rows.Select(x=>new Account(x.Id,x.CompanyId,x.Number,x.Name,(AccountType)x.Type,x.IsActive)).ToArray();}
}
