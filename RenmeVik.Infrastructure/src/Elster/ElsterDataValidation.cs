/*
 * Reads the stored ELSTER preparation history of every company through an EF Core context on the
 * caller's SQLite connection, turning any failure except cancellation or InvalidDataException into
 * an InvalidDataException.
 */
using System.IO;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Elster;

internal static class ElsterDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            var options = new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options;
            await using var db = new LedgerDbContext(options);
            // Ids are materialized first, so this query completes before the per-company reads
            // reuse the same context.
            foreach (var id in await db.Companies.Select(x => x.Id).ToArrayAsync(ct))
            {
                await SqliteElsterStore.ReadAsync(db, id, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException)
        {
            throw new InvalidDataException("ELSTER-Vorbereitungshistorie oder ihre Quellen sind beschädigt.", ex);
        }
    }
}
