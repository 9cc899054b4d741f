/*
 * Checks that the asset data in a SQLite database can be read by opening a ledger context on the
 * caller's connection and reading the asset store for each company id.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Assets;

internal static class AssetDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            var options = new DbContextOptionsBuilder<RenmeVik.Infrastructure.Persistence.LedgerDbContext>();
            options.UseSqlite(connection);
            await using var db = new RenmeVik.Infrastructure.Persistence.LedgerDbContext(options.Options);
            foreach (var company in await db.Companies.Select(x => x.Id).ToArrayAsync(ct))
                await SqliteAssetStore.ReadAsync(db, company, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException and not InvalidDataException)
        {
            // Cancellation and an existing InvalidDataException pass through unchanged; every
            // other failure is wrapped here, so callers see one exception type for damaged data.
            throw new InvalidDataException("Anlagenbasis, Quellen oder Historie sind beschädigt.", e);
        }
    }
}
