/*
 * Runs one company's catalog change under an optimistic revision check inside a single SQLite
 * transaction, and turns constraint violations into domain validation errors.
 */
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    /// <summary>
    /// The action gets the same context and the freshly read catalog, and only what it saves
    /// through that context is committed here.
    /// </summary>
    private async Task<T> MutateAsync<T>(
        Guid company,
        long revision,
        Func<LedgerDbContext, BusinessCatalog, Task<T>> action,
        CancellationToken ct)
    {
        // Eine einzige serialisierte Transaktion (`BEGIN IMMEDIATE`) umfasst die Prüfung des
        // erwarteten Datenstands, die Änderung und die Speicherung.
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        // Opening explicitly keeps one connection alive, so the raw transaction and Entity
        // Framework share it.
        await db.Database.OpenConnectionAsync(ct);
        await using SqliteTransaction transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction();
        await using var tx = await db.Database.UseTransactionAsync(transaction, ct);
        var expected = await ReadAsync(db, company, ct);
        // If the caller read revision 5 but the store now holds 6, the call fails before the
        // action runs.
        if (expected.Revision != revision)
            throw new DomainValidationException("Daten wurden inzwischen geändert. Neu laden und erneut prüfen.");
        try
        {
            var result = await action(db, expected);
            await transaction.CommitAsync(ct);
            return result;
        }
        catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqlite && sqlite.SqliteErrorCode == 19)
        {
            // SQLite error 19 is a constraint violation; the uncommitted transaction is rolled
            // back when disposed.
            throw new DomainValidationException("Vorgang widerspricht einer bestehenden Buchung, Nummer oder Schutzregel. Neu laden und prüfen.");
        }
    }
}
