/*
 * Loads a company's accounts and its posted journal amounts from SQLite inside one read
 * transaction, so both queries see the same database state. LoadAsync rejects an unknown company,
 * reads its accounts, then joins entries to lines and keeps posted entries up to an optional
 * cutoff date. After the commit, the rows are mapped to domain accounts and to postings with
 * decimal amounts.
 */
using RenmeVik.Application.Reports;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;

namespace RenmeVik.Infrastructure.Persistence;

/// <summary>
/// Liest die rohen buchungsnahen Daten einer Summen- und Saldenliste aus SQLite. Strikt mandantenbezogen;
/// die kompletten Buchungszeilen werden nie geladen.
/// </summary>
public sealed class SqliteTrialBalanceSource : ITrialBalanceSource
{
    private readonly IDbContextFactory<LedgerDbContext> _factory;
    public SqliteTrialBalanceSource(IDbContextFactory<LedgerDbContext> factory) => _factory = factory;

    public async Task<TrialBalanceData> LoadAsync(Guid companyId, DateOnly? until, CancellationToken ct)
    {
        await using LedgerDbContext db = await _factory.CreateDbContextAsync(ct);
        // The connection is opened explicitly so the native SQLite connection can start a
        // transaction on it.
        await db.Database.OpenConnectionAsync(ct);

        await using Microsoft.Data.Sqlite.SqliteTransaction snapshot = ((Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred: true);
        // Enlists EF Core in that transaction so the following queries run inside it.
        await using IDbContextTransaction? efTransaction = await db.Database.UseTransactionAsync(snapshot, ct);

        if (!await db.Companies.AnyAsync(x => x.Id == companyId, ct))
            throw new Domain.DomainValidationException("Der ausgewählte Mandant existiert nicht.");

        List<AccountRow> accountRows = await db.Accounts.AsNoTracking().Where(x => x.CompanyId == companyId).ToListAsync(ct);
        // The join matches on both entry id and company. A null cutoff means no date limit;
        // bookings on the cutoff day itself are included.
        var entryScope = db.JournalEntries.AsNoTracking().Join(db.JournalLines.AsNoTracking(),
            entry => new { JournalEntryId = entry.Id, entry.CompanyId },
            line => new { line.JournalEntryId, line.CompanyId },
            (entry, line) => new { entry, line })
            .Where(x => x.entry.CompanyId == companyId && x.entry.IsPosted && (!until.HasValue || x.entry.BookingDate <= until.Value));

        var postingRows = await entryScope.Select(x => new
            {
                x.entry.CompanyId,
                x.line.AccountId,
                x.entry.BookingDate,
                x.line.DebitCents,
                x.line.CreditCents
            })
            .ToListAsync(ct);

        // Ends the read transaction once all rows are in memory; the mapping below needs no
        // database access.
        await snapshot.CommitAsync(ct);

        Account[] accounts = accountRows.Select(x => new Account(x.Id, x.CompanyId, x.Number, x.Name, (AccountType)x.Type, x.IsActive)).ToArray();
        // Cent amounts become decimals here.
        TrialBalancePosting[] postings = postingRows.Select(x => new TrialBalancePosting(
                x.CompanyId,
                x.AccountId,
                x.BookingDate,
                MoneyCents.ToDecimal(x.DebitCents),
                MoneyCents.ToDecimal(x.CreditCents)))
            .ToArray();
        return new TrialBalanceData(companyId, accounts, postings);
    }
}
