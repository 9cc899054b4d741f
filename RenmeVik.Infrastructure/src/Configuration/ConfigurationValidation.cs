using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Configuration;

internal static class ConfigurationValidation
{
    /// <summary>
    /// Checks every stored tax revision as SqliteConfigurationStore.LoadAsync does: the payload hash,
    /// the payload itself and its account reference rows. Cancellation and InvalidDataException pass
    /// through unchanged; any other failure is rethrown as InvalidDataException.
    /// </summary>
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            var options = new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options;
            await using var db = new LedgerDbContext(options);
            var references = await db.TaxAccountReferences.AsNoTracking().ToListAsync(ct);
            foreach (var revision in await db.TaxRevisions.AsNoTracking().ToListAsync(ct))
            {
                var configuration = SqliteConfigurationStore.ReadRevision(revision.Payload, revision.Sha256);
                if (!SqliteConfigurationStore.References(configuration).ToHashSet().SetEquals(references.Where(r => r.TaxRevisionId == revision.Id).Select(r => r.AccountId)))
                    throw new InvalidDataException("Die Kontenverweise einer Steuerkonfiguration sind unvollständig.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException)
        {
            throw new InvalidDataException("Kontenpläne oder Steuerkonfigurationen sind beschädigt.", ex);
        }
    }
}
