/*
 * Checks a ledger database file before it is used and returns the id of its last applied
 * migration. For encrypted files it first reads the raw header. It then opens a read-only
 * connection and runs SQLite's integrity and foreign key checks. The applied migration history
 * must be an ordered prefix of the migrations the context knows. The file's sqlite_master content
 * is hashed and compared with a hash built by migrating an in-memory database to the same
 * migration, and that hash is cached per migration id. Further data checks then run in a fixed
 * order, each gated by how many migrations are applied.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Security.Cryptography;

namespace RenmeVik.Infrastructure.DataFiles;

internal static class LedgerFileValidation
{
    /// <summary>
    /// One schema hash per migration id. Lazy means the in-memory build runs once per key even if
    /// GetOrAdd races, and concurrent callers await the same task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> ExpectedSchemas = new();
    // Comments/literals/brackets are opaque, so table text never describes triggers. Non-backtracking scan.
    private static readonly Regex TableSqlTokens = new(@"--[^\n]*|/\*[\s\S]*?\*/|'(?:[^']|'')*'|""(?:[^""]|"""")*""|`(?:[^`]|``)*`|\[[^\]]*\]|\r\n", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// When allowOlder is true, a file whose history is a strict prefix of the known migrations is
    /// accepted; otherwise the counts must match. Every failed check throws InvalidDataException.
    /// </summary>
    public static async Task<string> ValidateAsync(LocalLedgerDatabase database, CancellationToken ct, bool allowOlder = false)
    {
        if (database.IsEncrypted)
        {
            // FileShare.ReadWrite lets the header be read while another handle holds the file
            // open.
            await using var stream = new FileStream(database.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[16];
            // ReadExactlyAsync throws if the file is shorter than 16 bytes.
            await stream.ReadExactlyAsync(header, ct);
            // An encrypted file must not start with the plain SQLite header text, so an
            // unencrypted file carrying the encrypted role is rejected before any connection
            // opens.
            if (header.AsSpan().StartsWith("SQLite format 3"u8)) throw new InvalidDataException("Die .ledger-Datei ist unverschlüsselt. Bitte eine bisherige .db-Datei ausdrücklich verschlüsselt übernehmen.");
        }
        await using var connection = database.Connection(SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        if (database.PlainLedgerAllowed)
        {
            command.CommandText = "PRAGMA application_id";
            // application_id is a header field written when the file is created; a mismatch
            // rejects plain SQLite files made elsewhere.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) != LedgerFileProtection.PlainApplicationId)
                throw new InvalidDataException("Diese unverschlüsselte Datei wurde nicht als GDesk-Datei angelegt. Bisherige .db-Dateien ausdrücklich übernehmen.");
        }

        // query_only blocks writes on this connection for the rest of validation. temp_store keeps
        // temporary structures used by the checks in memory.
        command.CommandText = "PRAGMA query_only=ON; PRAGMA temp_store=MEMORY";
        await command.ExecuteNonQueryAsync(ct);
        command.CommandText = "PRAGMA integrity_check";
        // integrity_check yields the single value "ok" only for a sound file; anything else
        // describes damage.
        if (!string.Equals((string?)await command.ExecuteScalarAsync(ct), "ok", StringComparison.Ordinal))
            throw new InvalidDataException("Die Datendatei hat die Integritätsprüfung nicht bestanden.");
        command.CommandText = "PRAGMA foreign_key_check";
        // Any returned row is a foreign key violation.
        await using (var relations = await command.ExecuteReaderAsync(ct))
            if (await relations.ReadAsync(ct))
                throw new InvalidDataException("Die Datendatei enthält ungültige Datenverknüpfungen.");
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory'";
        if (Convert.ToInt64(await command.ExecuteScalarAsync(ct)) != 1)
            throw new InvalidDataException("Die Datei ist keine unterstützte GDesk-Datenbank.");
        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId";
        var applied = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) applied.Add(reader.GetString(0));
        await using var context = database.CreateDbContext();
        var known = context.Database.GetMigrations().ToArray();
        // Example: the context knows 31 migrations and the file holds the first 20 in the same
        // order. It passes only with allowOlder; 32 entries, or a differing id at any position,
        // always fail.
        if (applied.Count == 0 || applied.Count > known.Length || !applied.SequenceEqual(known.Take(applied.Count)) || (!allowOlder && applied.Count != known.Length)) throw new InvalidDataException("Diese Datenbankversion wird nicht unterstützt. Bitte eine passende GDesk-Version verwenden.");

        var currentVersion = applied[^1];
        // Keying by the last applied id compares an older file against a schema built to exactly
        // that migration.
        var expectedSchema = ExpectedSchemas.GetOrAdd(currentVersion, v => new Lazy<Task<string>>(() => BuildExpectedAsync(v)));
        if (await SchemaAsync(connection, ct) != await expectedSchema.Value)
            throw new InvalidDataException("Die Datei ist keine unterstützte GDesk-Datenbank oder ihre Schutzregeln wurden verändert.");
        // applied.Count stands for how far the file is migrated, so checks for data introduced
        // later run only once those migrations exist. For example, a count of 12 runs every check
        // through the dunning one, passing false as its flag.
        if (applied.Count >= 2) await ValidateDocumentsAsync(connection, ct);
        if (applied.Count >= 3)
        {
            // Each partner's Version must equal both its event count and its highest event
            // Version; a partner without events must have Version 0.
            command.CommandText = "SELECT count(*) FROM BusinessPartners p WHERE p.Version<>(SELECT count(*) FROM PartnerEvents e WHERE e.PartnerId=p.Id) OR p.Version<>(SELECT coalesce(max(Version),0) FROM PartnerEvents e WHERE e.PartnerId=p.Id)";
            if (Convert.ToInt64(await command.ExecuteScalarAsync(ct)) != 0) throw new InvalidDataException("Die Kunden-/Lieferantenhistorie ist unvollständig.");
        }
        if (applied.Count >= 4) await RenmeVik.Infrastructure.Configuration.ConfigurationValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 5) await RenmeVik.Infrastructure.Invoices.InvoiceDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 6) await RenmeVik.Infrastructure.Datev.DatevDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 7) await RenmeVik.Infrastructure.EInvoices.EInvoiceDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 8) await RenmeVik.Infrastructure.Banking.BankDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 9) await RenmeVik.Infrastructure.Vat.VatDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 10) await RenmeVik.Infrastructure.Elster.ElsterDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 11) await RenmeVik.Infrastructure.Assets.AssetDataValidation.ValidateAsync(connection, ct);
        if (applied.Count >= 12) await RenmeVik.Infrastructure.Dunning.DunningDataValidation.ValidateAsync(connection, ct, applied.Count >= 13);
        if (applied.Count >= 15) await RenmeVik.Infrastructure.Documents.SqliteInvoiceSenderIdentityStore.ValidateAsync(connection, ct);
        if (applied.Count >= 16) await RetiredExtensionIntegrity.ValidateAsync(connection, ct);
        if (applied.Count >= 27) await RenmeVik.Infrastructure.Business.SqliteBusinessStore.ValidateAsync(connection, ct);
        if (applied.Count >= 31) await RenmeVik.Infrastructure.Documents.SqliteReceiptBatchStore.ValidateAsync(connection, ct);
        return currentVersion;
    }

    private static async Task<string> SchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        // Ordering by type then name makes the hash independent of storage order. SQLite's
        // internal objects and the EF migration lock table are left out.
        command.CommandText = "SELECT type,name,tbl_name,sql FROM sqlite_master WHERE name NOT LIKE 'sqlite_%' AND name <> '__EFMigrationsLock' ORDER BY type,name";
        var schema = new StringBuilder();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var isTable = reader.GetString(0) == "table";
            for (var i = 0; i < 4; i++)
            {
                // NULL becomes empty text. The NUL separator after each field keeps different
                // field splits from producing the same string.
                var value = reader.IsDBNull(i) ? "" : reader.GetString(i);
                // sqlite_master stores some table create text with CRLF and other bodies with normalized LF.
                // Canonicalize only table rows; do not make a trigger with removed comments compare equal.
                if (isTable && i == 3 && value.Contains("\r\n", StringComparison.Ordinal))
                    value = TableSqlTokens.Replace(value, token => token.Value == "\r\n" ? "\n" : token.Value);
                schema.Append(value).Append('\0');
            }
        }
        // The result is the uppercase hex SHA-256 of the UTF-8 schema text, so equal schemas
        // compare as equal strings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schema.ToString())));
    }

    private static async Task ValidateDocumentsAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        // Each stored blob must match its recorded length and hash. Convert.ToHexString yields
        // uppercase, so a stored hash only matches in uppercase.
        command.CommandText = "SELECT Content,ByteCount,Sha256 FROM Documents";
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                await using (var content = reader.GetStream(0))
                    if (content.Length != reader.GetInt32(1) || Convert.ToHexString(await SHA256.HashDataAsync(content, ct)) != reader.GetString(2))
                        throw new InvalidDataException("Die Integritätsprüfung eines Originalbelegs ist fehlgeschlagen.");
        // Every document needs at least one Imported event.
        command.CommandText = "SELECT count(*) FROM Documents d WHERE NOT EXISTS (SELECT 1 FROM DocumentEvents e WHERE e.DocumentId=d.Id AND e.EventType='Imported')";
        if (Convert.ToInt64(await command.ExecuteScalarAsync(ct)) != 0)
            throw new InvalidDataException("Die Beleg-Historie ist unvollständig.");
    }

    private static async Task<string> BuildExpectedAsync(string version)
    {
        // An in-memory database lives only while its connection is open, so this one connection is
        // kept for the whole migrate-and-hash sequence.
        await using var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
        await connection.OpenAsync();
        await using var context = new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>()
            .UseSqlite(connection)
            .Options);
        // Migrating up to the given id and no further reproduces the schema a file at that version
        // should have.
        await context.Database.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>().MigrateAsync(version);
        return await SchemaAsync(connection, CancellationToken.None);
    }
}
