/*
 * Exercises ledger files end to end through the base class helpers: a plain ledger is leased while
 * open, reopened with an opening backup, backed up and restored; an encrypted ledger opens only
 * with its own key and its backups stay encrypted; a legacy database is converted into an
 * encrypted ledger; and rolling back the asset register migration leaves Accounts updatable. Each
 * case writes a company through the workspace service and reads its name back as proof the data
 * survived.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Tests.Infrastructure;

public class LedgerFileTests : LedgerFolder
{
    /// <summary>
    /// A null key means no key file is passed for the existing file.
    /// </summary>
    private static LedgerOpenRequest Existing(string path, string? key = null) => new(LedgerOpenMode.OpenExisting, path, key, false, null, true);

    /// <summary>
    /// Writes a company through the workspace service on the session's database so the tests have a
    /// known name to search for in bytes and after restore.
    /// </summary>
    private static Task AddCompanyAsync(LedgerFileSession session, string name) =>
        new WorkspaceService(new SqliteWorkspaceStore(session.Database)).CreateCompanyAsync(name);

    /// <summary>The file has no plaintext SQLite header and the company name appears nowhere in its bytes.</summary>
    private static void AssertEncrypted(string path, string company)
    {
        var bytes = File.ReadAllBytes(path);
        // Every plain SQLite database begins with this 16-byte header, so its absence shows the
        // file is not stored as plain SQLite.
        Assert.False(bytes.AsSpan().StartsWith("SQLite format 3\0"u8));
        // The name is searched as UTF-8 bytes; finding it anywhere would mean the content is
        // readable.
        Assert.True(bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(company)) < 0);
    }

    [Fact]
    public async Task PlainLedgerIsReopenedWithAnOpeningBackupAndRestoredFromABackupWithItsData()
    {
        var path = PathOf("buch.ledger");
        using (var created = await CreatePlainAsync())
        {
            await AddCompanyAsync(created, "Muster GmbH");
            // The open file is leased: a second session is refused.
            await Assert.ThrowsAsync<LedgerFileException>(() => Files.OpenAsync(Existing(path)));
        }
        // A key file is an error for a plaintext file, not ignored.
        using (var key = LedgerKey.Generate()) await key.ExportAsync(PathOf("buch.ledgerkey"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Files.OpenAsync(Existing(path, PathOf("buch.ledgerkey"))));

        var reopened = await OpenAsync(Existing(path));
        Assert.False(reopened.IsEncrypted);
        // Opening an existing ledger leaves an opening backup file on disk.
        Assert.True(File.Exists(reopened.OpeningBackupPath));
        await reopened.BackupAsync(PathOf("sicherung.ledger"));
        // A backup of a plain ledger is itself a plain SQLite file.
        Assert.True(File.ReadAllBytes(PathOf("sicherung.ledger")).AsSpan().StartsWith("SQLite format 3\0"u8));
        // Restoring a plain backup while naming a key file is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => LedgerFileManager.RestoreCopyAsync(PathOf("sicherung.ledger"), PathOf("buch.ledgerkey"), PathOf("falsch.ledger")));

        // Restoring without a key file into a new path, then opening it, shows the company came
        // through the copy.
        await LedgerFileManager.RestoreCopyAsync(PathOf("sicherung.ledger"), "", PathOf("wieder.ledger"));
        var restored = await OpenAsync(Existing(PathOf("wieder.ledger")));
        Assert.Equal(["Muster GmbH"], await CompanyNamesAsync(restored.Database));
    }

    [Fact]
    public async Task EncryptedLedgerOpensOnlyWithItsKeyAndItsBackupStaysEncrypted()
    {
        string path = PathOf("geheim.ledger"), key = PathOf("geheim.ledgerkey"), foreign = PathOf("fremd.ledgerkey");
        using (var created = await OpenAsync(new(LedgerOpenMode.CreateNew, path, key, false, null, true)))
        {
            Assert.True(created.IsEncrypted);
            await AddCompanyAsync(created, "Geheim GmbH");
        }
        AssertEncrypted(path, "Geheim GmbH");
        using (var other = LedgerKey.Generate()) await other.ExportAsync(foreign);
        // A wrong key is only noticed by SQLite when the file is read, so the failure is a
        // SqliteException rather than a file error.
        await Assert.ThrowsAsync<SqliteException>(() => Files.OpenAsync(Existing(path, foreign)));

        // The failed attempt released its lease, so the right key opens the file.
        var reopened = await OpenAsync(Existing(path, key));
        Assert.Equal(["Geheim GmbH"], await CompanyNamesAsync(reopened.Database));
        AssertEncrypted(reopened.OpeningBackupPath!, "Geheim GmbH");

        var backup = PathOf("sicherung.ledger");
        await reopened.BackupAsync(backup);
        AssertEncrypted(backup, "Geheim GmbH");
        // An encrypted backup cannot be restored without a key, and a wrong key fails without
        // leaving the target file behind.
        await Assert.ThrowsAsync<ArgumentException>(() => LedgerFileManager.RestoreCopyAsync(backup, "", PathOf("ohne.ledger")));
        await Assert.ThrowsAsync<SqliteException>(() => LedgerFileManager.RestoreCopyAsync(backup, foreign, PathOf("fremd.ledger")));
        Assert.False(File.Exists(PathOf("fremd.ledger")));

        await LedgerFileManager.RestoreCopyAsync(backup, key, PathOf("wieder.ledger"));
        AssertEncrypted(PathOf("wieder.ledger"), "Geheim GmbH");
        var restored = await OpenAsync(Existing(PathOf("wieder.ledger"), key));
        Assert.Equal(["Geheim GmbH"], await CompanyNamesAsync(restored.Database));
    }

    [Fact]
    public async Task LegacyDatabaseIsConvertedIntoAnEncryptedLedgerWithItsData()
    {
        var legacy = new LocalLedgerDatabase(PathOf("alt.db"), null, false);
        await legacy.InitializeAsync();
        await new WorkspaceService(new SqliteWorkspaceStore(legacy)).CreateCompanyAsync("Alt GmbH");

        // Conversion reads the legacy file and writes a new ledger plus a new key file; the result
        // is encrypted.
        var converted = await OpenAsync(new(LedgerOpenMode.ConvertLegacyDatabase, PathOf("neu.ledger"), PathOf("neu.ledgerkey"), false, legacy.FilePath, true));
        Assert.True(converted.IsEncrypted);
        Assert.Equal(["Alt GmbH"], await CompanyNamesAsync(converted.Database));
        AssertEncrypted(PathOf("neu.ledger"), "Alt GmbH");
    }

    [Fact]
    public async Task RollingBackTheAssetRegisterLeavesTheAccountsWritable()
    {
        // An in-memory database lives only as long as its connection, so pooling is off and the
        // one open connection is shared by the context and the raw command.
        await using var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
        await connection.OpenAsync();
        await using var context = new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options);
        var migrator = context.Database.GetService<IMigrator>();
        await migrator.MigrateAsync();
        // Migrating back to the named migration after applying all of them runs the Down methods
        // of the later ones, such as the asset register's.
        await migrator.MigrateAsync("20261022170000_LocalElsterPreparation");

        await using var command = connection.CreateCommand();
        // A random id matches no row, so the expected count is 0; a trigger left on Accounts that
        // names a dropped table would make the statement fail even though nothing matches.
        command.CommandText = "UPDATE Accounts SET Type=1 WHERE Id=$id";
        command.Parameters.AddWithValue("$id", Guid.NewGuid());
        Assert.Equal(0, await command.ExecuteNonQueryAsync());
    }
}
