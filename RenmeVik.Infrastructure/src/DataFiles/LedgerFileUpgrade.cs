/*
 * Upgrades a ledger database file to the newest EF Core migration and replaces the live file only
 * after a migrated copy validates. UpgradeAsync returns null when the file is already current.
 * Otherwise it writes a timestamped backup, migrates a leased temporary copy, and takes both files
 * out of WAL mode through CheckpointAsync. It then flushes the copy and swaps it over the
 * original, returning the backup path.
 */
using System.Data.Common;
using System.IO;
using System.Linq;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.DataFiles;

internal static class LedgerFileUpgrade
{
    public static async Task<string?> UpgradeAsync(
        LocalLedgerDatabase database, LedgerKey? key, CancellationToken ct)
    {
        var currentMigration = await LedgerFileValidation.ValidateAsync(database, ct, allowOlder: true);
        await using var probe = database.CreateDbContext();
        var targetMigration = probe.Database.GetMigrations().Last();
        // Null means no upgrade was needed, and no backup is written.
        if (currentMigration == targetMigration)
        {
            return null;
        }

        var directory = Path.GetDirectoryName(database.FilePath)!;
        var backup = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(database.FilePath) +
            ".vor-upgrade-" +
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N")[..8] + ".ledger");
        // The backup is made before anything changes and is kept whether the upgrade succeeds or
        // throws.
        await LedgerFileSession.CopyAsync(database, key, backup, ct, destinationAlreadyLeased: false);
        var transaction = Path.Combine(
            directory, ".renmevik-upgrade-" + Guid.NewGuid().ToString("N") + ".ledger");
        try
        {
            // The lock covers copy, migration and replace, so the copy is told its destination is
            // already leased.
            using (var lockFile = LedgerFileManager.Acquire(transaction))
            {
                await LedgerFileSession.CopyAsync(database, key, transaction, ct, destinationAlreadyLeased: true);
                var upgraded = new LocalLedgerDatabase(transaction, key, key == null);
                await upgraded.InitializeAsync(ct);
                await LedgerFileValidation.ValidateAsync(upgraded, ct, allowOlder: false);
                // File.Replace moves only the main file, so both files must leave WAL mode with no
                // -wal or -shm files, or pending pages would be lost.
                await CheckpointAsync(upgraded, ct);
                await CheckpointAsync(database, ct);
                ct.ThrowIfCancellationRequested();
                using (var f = new FileStream(transaction, FileMode.Open,
                    FileAccess.Write, FileShare.None))
                    f.Flush(flushToDisk: true);
                // No replace backup is kept here because the earlier backup already exists.
                File.Replace(transaction, database.FilePath, destinationBackupFileName: null);
            }

            return backup;
        }
        finally
        {
            // Runs on success and failure alike, removing the temporary file and any side files
            // still present.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal", ".session.lock" })
            {
                var item = transaction + suffix;
                if (File.Exists(item))
                    File.Delete(item);
            }
        }
    }

    private static async Task CheckpointAsync(LocalLedgerDatabase database, CancellationToken ct)
    {
        await using var connection = database.Connection(SqliteOpenMode.ReadWrite);
        await ((DbConnection)connection).OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            // The first column is the busy flag; nonzero means another connection blocked the
            // truncate.
            if (!await reader.ReadAsync(ct) || reader.GetInt32(0) != 0)
                throw new LedgerFileException(
                    "Die Datendatei ist beschäftigt. Das Upgrade wurde nicht übernommen; " +
                    "die Ausgangssicherung bleibt erhalten.", null);
        }
        command.CommandText = "PRAGMA journal_mode=DELETE";
        if (!string.Equals(
            (string?)await command.ExecuteScalarAsync(ct),
            "delete",
            StringComparison.OrdinalIgnoreCase))
            throw new LedgerFileException(
                "Die Datendatei konnte nicht sicher für das Upgrade geschlossen werden.", null);
        if (File.Exists(database.FilePath + "-wal") ||
            File.Exists(database.FilePath + "-shm"))
            throw new LedgerFileException(
                "Die Datendatei ist noch geöffnet. " +
                "Bitte andere Zugriffe schließen und erneut öffnen.", null);
    }
}
