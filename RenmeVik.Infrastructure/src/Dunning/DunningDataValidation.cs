/*
 * Reads the stored dunning data back for every company through SqliteDunningStore.ReadAsync on a
 * given SQLite connection. Any failure other than cancellation or InvalidDataException is rethrown
 * as one InvalidDataException.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Dunning;

internal static class DunningDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct, bool includePdf = true)
    {
        try
        {
            await using var db = new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options);
            // Reads with today's local date, and passes includePdf through unchanged.
            foreach (var company in await db.Companies.Select(x => x.Id).ToArrayAsync(ct)) await SqliteDunningStore.ReadAsync(db, company, DateOnly.FromDateTime(DateTime.Today), ct, includePdf);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException) { throw new InvalidDataException("Mahnhistorie, Dokumente oder OP-Nachweise beschädigt.", ex); }
    }
}
