using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Persistence;

/// <summary>
/// One .ledger file on disk. Encrypted files are opened with the key's password through SQLite3
/// Multiple Ciphers (ChaCha20, its default cipher); plaintext files carry the GDesk application id.
/// Every store takes this as its context factory.
/// </summary>
public sealed class LocalLedgerDatabase(string path, LedgerKey? sourceKey, bool allowPlaintext) : IDbContextFactory<LedgerDbContext>
{
    public string FilePath { get; } = path;
    public bool IsEncrypted => sourceKey is not null;
    public bool PlainLedgerAllowed => allowPlaintext;

    // Pooling is off so that no pooled handle keeps the file open after a copy, upgrade or session end.
    private string ConnectionString(SqliteOpenMode mode) => new SqliteConnectionStringBuilder
    {
        DataSource = FilePath,
        Mode = mode,
        Password = sourceKey?.Password,
        Pooling = false,
        ForeignKeys = true,
    }.ToString();

    public SqliteConnection Connection(SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate) => new(ConnectionString(mode));

    private LedgerDbContext Context(SqliteOpenMode mode) =>
        new(new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(ConnectionString(mode)).Options);

    public LedgerDbContext CreateDbContext() => Context(SqliteOpenMode.ReadWrite);

    public Task<LedgerDbContext> CreateDbContextAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(CreateDbContext());
    }

    /// <summary>Creates the file if needed and applies all migrations.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using (var db = Context(SqliteOpenMode.ReadWriteCreate))
            await db.Database.MigrateAsync(ct);
        // LedgerFileValidation accepts a plaintext file only with this id.
        if (!PlainLedgerAllowed) return;
        await using var connection = Connection(SqliteOpenMode.ReadWrite);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA application_id=" + LedgerFileProtection.PlainApplicationId;
        await command.ExecuteNonQueryAsync(ct);
    }
}
