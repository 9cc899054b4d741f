using RenmeVik.Application.Bookings;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Persistence;

/// <summary>
/// A day is open when an open period of the company covers it and that period's fiscal year, which
/// also covers the day, is open too; the same test the posting guard applies.
/// </summary>
public sealed class SqliteBookingPeriodGate : IBookingPeriodGate
{private IDbContextFactory<LedgerDbContext> contextFactory;
public SqliteBookingPeriodGate(IDbContextFactory<LedgerDbContext> factory){contextFactory=factory;}
public async Task<bool> IsOpenAsync(Guid companyId,DateOnly day,CancellationToken ct)
{await using LedgerDbContext db=await contextFactory.CreateDbContextAsync(ct);
return await db.AccountingPeriods.AsNoTracking().Join(db.FiscalYears.AsNoTracking(),p=>p.FiscalYearId,y=>y.Id,(p,y)=>new{p,y}).AnyAsync(x=>x.p.CompanyId==companyId&&x.y.CompanyId==companyId&&!x.p.IsClosed&&!x.y.IsClosed&&x.p.StartsOn<=day&&day<=x.p.EndsOn&&x.y.StartsOn<=day&&day<=x.y.EndsOn,ct);}
}
