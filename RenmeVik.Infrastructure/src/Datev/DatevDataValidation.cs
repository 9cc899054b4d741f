using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Datev;

internal static class DatevDataValidation
{
    /// <summary>
    /// Checks every stored export the way a repeated write does: manifest and content hashes, the
    /// rows rebuilt from the manifest and the CSV bytes rebuilt from them. Cancellation and
    /// InvalidDataException pass unchanged; any other failure becomes InvalidDataException.
    /// </summary>
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            await using var db = new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options);
            foreach (var export in await db.DatevExports.AsNoTracking().OrderBy(x => x.Sequence).ToArrayAsync(ct)) SqliteDatevStore.ValidateArtifact(export);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException) { throw new InvalidDataException("DATEV-Exportstände oder ihre Nachweise sind beschädigt.", ex); }
    }
}
