/*
 * Reads and writes one company's ledger master data in SQLite through EF Core, and each method
 * creates its own short-lived context from the factory. Reads use no-tracking queries and map rows
 * into domain records and a snapshot. Writes go through WriteAsync, which runs a delegate and
 * turns SQLite constraint failures into DomainValidationException messages in German. Every write
 * except AddCompanyAsync first confirms that the company, account, year or period it touches
 * belongs to the given company.
 */
using RenmeVik.Application.Workspace;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Periods;

namespace RenmeVik.Infrastructure.Persistence;

public sealed class SqliteWorkspaceStore : IWorkspaceStore
{private IDbContextFactory<LedgerDbContext> contextFactory;
public SqliteWorkspaceStore(IDbContextFactory<LedgerDbContext> factory){contextFactory=factory;}
/// <summary>
/// Sorting by Id after Name gives companies with the same name a stable order.
/// </summary>
public async Task<IReadOnlyList<CompanyInfo>> GetCompaniesAsync(CancellationToken ct)
{await using LedgerDbContext db=await contextFactory.CreateDbContextAsync(ct);return await db.Companies.AsNoTracking().OrderBy(x=>x.Name).ThenBy(x=>x.Id).Select(x=>new CompanyInfo(x.Id,x.Name)).ToListAsync(ct);}
public Task AddCompanyAsync(CompanyInfo company,CancellationToken ct)=>WriteAsync(async db=>
{db.Companies.Add(new CompanyRow{Id=company.Id,Name=company.Name});await db.SaveChangesAsync(ct);},ct);
public async Task<WorkspaceSnapshot> LoadAsync(Guid companyId,CancellationToken ct)
{
// An unknown company id throws here, before any query runs, so a missing company never comes back
// as an empty snapshot.
await using LedgerDbContext db=await contextFactory.CreateDbContextAsync(ct);await RequireCompanyAsync(db,companyId,ct);
List<AccountRow> accounts=await db.Accounts.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderBy(x=>x.Number).ToListAsync(ct);
List<FiscalYearRow> years=await db.FiscalYears.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderBy(x=>x.StartsOn).ToListAsync(ct);
// Both sides of the join are filtered by company, so a period linked to another company's year is
// left out. Each PeriodInfo carries its year's closed flag next to its own.
List<PeriodInfo> periods=await db.AccountingPeriods.AsNoTracking().Join(db.FiscalYears.AsNoTracking(),p=>p.FiscalYearId,y=>y.Id,(p,y)=>new{p,y}).Where(x=>x.p.CompanyId==companyId&&x.y.CompanyId==companyId).OrderBy(x=>x.p.StartsOn).Select(x=>new PeriodInfo(x.p.Id,x.y.Id,x.p.StartsOn,x.p.EndsOn,x.p.IsClosed,x.y.IsClosed)).ToListAsync(ct);
// Only posted entries are loaded, newest booking date first, with Id breaking ties. Include brings
// their lines in the same query.
List<JournalEntryRow> entries=await db.JournalEntries.AsNoTracking().Include(x=>x.Lines).Where(x=>x.CompanyId==companyId&&x.IsPosted).OrderByDescending(x=>x.BookingDate).ThenBy(x=>x.Id).ToListAsync(ct);
// If posted entry B has ReversesEntryId = A, then A is in this set and A's JournalInfo is marked
// as reversed. A reversing entry that is not posted was never loaded, so it does not count.
HashSet<Guid> reversedIds=entries.Where(x=>x.ReversesEntryId.HasValue).Select(x=>x.ReversesEntryId!.Value).ToHashSet();
var lookup=accounts.ToDictionary(x=>x.Id);
// Account number and name come from this company's accounts only, so a line whose AccountId is
// missing from that list makes the dictionary lookup throw. Lines keep their Position order, and
// cent amounts become decimals through MoneyCents.ToDecimal.
JournalInfo[] journals=entries.Select(x=>new JournalInfo(x.Id,x.BookingDate,x.DocumentNumber,x.Description,x.ReversesEntryId,reversedIds.Contains(x.Id),x.Lines.OrderBy(l=>l.Position).Select(l=>new JournalLineInfo(lookup[l.AccountId].Number,lookup[l.AccountId].Name,MoneyCents.ToDecimal(l.DebitCents),MoneyCents.ToDecimal(l.CreditCents))).ToArray())).ToArray();
// The account type is stored as an int and cast back to the domain enum here.
return new WorkspaceSnapshot(accounts.Select(x=>new RenmeVik.Domain.Accounts.Account(x.Id,x.CompanyId,x.Number,x.Name,(RenmeVik.Domain.Accounts.AccountType)x.Type,x.IsActive)).ToArray(),years.Select(x=>new RenmeVik.Domain.Periods.FiscalYear(x.Id,x.CompanyId,x.StartsOn,x.EndsOn,x.IsClosed)).ToArray(),periods,journals);
}
public Task AddAccountAsync(RenmeVik.Domain.Accounts.Account account,CancellationToken ct)=>WriteAsync(async db=>
{await RequireCompanyAsync(db,account.CompanyId,ct);db.Accounts.Add(new AccountRow{Id=account.Id,CompanyId=account.CompanyId,Number=account.Number,Name=account.Name,Type=(int)account.Type,IsActive=account.IsActive});await db.SaveChangesAsync(ct);},ct);
/// <summary>
/// Matching on both company and id means an account that belongs to another company is reported as
/// missing and is not changed.
/// </summary>
public Task SetAccountActiveAsync(Guid companyId,Guid accountId,bool active,CancellationToken ct)=>WriteAsync(async db=>{(await db.Accounts.SingleOrDefaultAsync(x=>x.CompanyId==companyId&&x.Id==accountId,ct)??throw new DomainValidationException("Das Konto gehört nicht zum gewählten Mandanten oder fehlt.")).IsActive=active;await db.SaveChangesAsync(ct);},ct);
public Task AddFiscalYearAsync(RenmeVik.Domain.Periods.FiscalYear year,CancellationToken ct)=>WriteAsync(async db=>{await RequireCompanyAsync(db,year.CompanyId,ct);db.FiscalYears.Add(new FiscalYearRow{Id=year.Id,CompanyId=year.CompanyId,StartsOn=year.StartsOn,EndsOn=year.EndsOn,IsClosed=year.IsClosed});await db.SaveChangesAsync(ct);},ct);
/// <summary>
/// A missing or closed year stops the insert. Whether the period lies inside the year is left to
/// the database, and WriteAsync reports that failure.
/// </summary>
public Task AddPeriodAsync(AccountingPeriod period,CancellationToken ct)=>WriteAsync(async db=>
{if((await db.FiscalYears.SingleOrDefaultAsync(x=>x.CompanyId==period.CompanyId&&x.Id==period.FiscalYearId,ct)??throw new DomainValidationException("Das Geschäftsjahr fehlt für diesen Mandanten.")).IsClosed)throw new DomainValidationException("Das Geschäftsjahr ist gesperrt.");db.AccountingPeriods.Add(new AccountingPeriodRow{Id=period.Id,CompanyId=period.CompanyId,FiscalYearId=period.FiscalYearId,StartsOn=period.StartsOn,EndsOn=period.EndsOn,IsClosed=period.IsClosed});await db.SaveChangesAsync(ct);},ct);
public Task SetYearClosedAsync(Guid companyId,Guid yearId,bool closed,CancellationToken ct)=>WriteAsync(async db=>{(await db.FiscalYears.SingleOrDefaultAsync(x=>x.CompanyId==companyId&&x.Id==yearId,ct)??throw new DomainValidationException("Das Geschäftsjahr fehlt für diesen Mandanten.")).IsClosed=closed;await db.SaveChangesAsync(ct);},ct);
public Task SetPeriodClosedAsync(Guid companyId,Guid periodId,bool closed,CancellationToken ct)=>WriteAsync(async db=>{(await db.AccountingPeriods.SingleOrDefaultAsync(x=>x.CompanyId==companyId&&x.Id==periodId,ct)??throw new DomainValidationException("Die Periode fehlt für diesen Mandanten.")).IsClosed=closed;await db.SaveChangesAsync(ct);},ct);
/// <summary>
/// Checks only that the company exists. It does not load the company.
/// </summary>
static async Task RequireCompanyAsync(LedgerDbContext db,Guid id,CancellationToken ct){if(!await db.Companies.AnyAsync(x=>x.Id==id,ct))throw new DomainValidationException("Der Mandant existiert nicht.");}
private async Task WriteAsync(Func<LedgerDbContext,Task> write,CancellationToken ct)
{await using LedgerDbContext db=await contextFactory.CreateDbContextAsync(ct);
// Only a DbUpdateException whose inner SqliteException has error code 19, a constraint failure, is
// translated. Any other exception propagates unchanged.
try{await write(db);}
catch(DbUpdateException ex) when(ex.InnerException is SqliteException{SqliteErrorCode:19} sql)
{var m=sql.Message;
// Matches the unique-constraint message that names the company and account number columns, using
// ordinal comparison.
if(m.Contains("Accounts.CompanyId, Accounts.Number",StringComparison.Ordinal))throw new DomainValidationException("Diese Kontonummer existiert für den Mandanten bereits.");
// Any constraint message that mentions StartsOn is reported as an overlap. Because this check
// comes before the period-outside-year check, the order of the checks decides which message wins.
if(m.Contains("overlapping",StringComparison.Ordinal)||m.Contains("StartsOn",StringComparison.Ordinal))throw new DomainValidationException("Der Zeitraum überschneidet sich mit einem vorhandenen Geschäftsjahr oder einer Periode.");
if(m.Contains("period-outside-year",StringComparison.Ordinal))throw new DomainValidationException("Die Periode muss innerhalb des gewählten Geschäftsjahres liegen.");
// Fallback for all other constraint failures, such as foreign key or check violations.
throw new DomainValidationException("Die Stammdaten konnten wegen ungültiger Werte oder Verweise nicht gespeichert werden.");}
}
}
