/*
 * Opens, creates, converts, backs up and restores .ledger data files, some plain SQLite and some
 * encrypted with a LedgerKey. Each open file is guarded by an exclusive lease on a sibling
 * ".session.lock" file. OpenAsync takes that lease, settles the key and builds a
 * LocalLedgerDatabase. It then converts, initializes or backs up the file, runs the upgrade and
 * hands the lease and key to a LedgerFileSession, which releases them on Dispose. Backups and
 * restores go through LedgerFileSession.CopyAsync, which validates the source, writes a hidden
 * partial file, validates and flushes it, and only then renames it to the destination.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using RenmeVik.Application.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Infrastructure.DataFiles;

/// <summary>
/// Thrown by Acquire when the lock file cannot be opened exclusively; it derives from IOException,
/// so callers catching IOException also see it.
/// </summary>
public sealed class LedgerFileException(
    string message,
    Exception? innerException = null)
    : IOException(message, innerException);

/// <summary>
/// Verwaltung der .ledger-Dateien, wahlweise verschlüsselt.
/// </summary>
public sealed class LedgerFileManager(ILocalKeyStore keyStore) : ILocalLedgerFiles
{
    /// <summary>
    /// Resolves to a "RenmeVik" folder under the user's local application data, holding the file
    /// "renmevik.ledger".
    /// </summary>
    public static string DefaultFilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData),
        "RenmeVik",
        "renmevik.ledger");

    /// <summary>
    /// Same folder and base name as DefaultFilePath, with ".db" in place of ".ledger".
    /// </summary>
    public static string LegacyFilePath =>
        Path.ChangeExtension(DefaultFilePath, ".db");

    /// <summary>
    /// Copies a backup to a new destination without an open session, keeping its protection: an
    /// encrypted source is re-encrypted with the key loaded from keyFile, and a plain source stays
    /// plain.
    /// </summary>
    public static async Task RestoreCopyAsync(
        string source,
        string keyFile,
        string destination,
        CancellationToken ct = default)
    {
        source = LocalFilePaths.Normalize(source, ".ledger");
        if (!File.Exists(source))
            throw new FileNotFoundException(
                "Die gewählte Sicherung wurde nicht gefunden.");

        // The source is leased for the whole copy, so it fails with LedgerFileException if a
        // session already has that file open.
        await using var sourceLease = Acquire(source);
        var encrypted = await LedgerFileProtection.IsEncryptedAsync(
            source,
            ct);
        // The key file must match the file's state: it is required for encrypted sources and
        // rejected for plain ones.
        if (encrypted && string.IsNullOrWhiteSpace(keyFile))
            throw new ArgumentException(
                "Bitte den passenden Schlüssel der verschlüsselten Sicherung auswählen.");
        if (!encrypted && !string.IsNullOrWhiteSpace(keyFile))
            throw new ArgumentException(
                "Die unverschlüsselte Sicherung verwendet keine Schlüsseldatei.");

        LedgerKey? restoreKey = encrypted
            ? await LedgerKey.LoadAsync(keyFile, ct)
            : null;
        // A using declaration accepts null, so the loaded key is disposed after the copy and
        // nothing happens for plain sources.
        using var _ = restoreKey;
        await LedgerFileSession.CopyAsync(
            new LocalLedgerDatabase(
                source,
                restoreKey,
                !encrypted),
            restoreKey,
            destination,
            ct,
            destinationAlreadyLeased: false);
    }

    /// <summary>
    /// The lease is a FileShare.None stream on path plus ".session.lock", for example
    /// "a.ledger.session.lock"; while it is held, a second Acquire for the same path fails.
    /// Disposing the stream releases it.
    /// </summary>
    internal static FileStream Acquire(string path)
    {
        path = LocalFilePaths.Normalize(path);
        // Creates the parent directory first, so the lock file can be created next to a
        // destination that does not exist yet.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        try
        {
            return new FileStream(
                path + ".session.lock",
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            throw new LedgerFileException(
                "Diese Datendatei ist bereits in einer anderen GDesk-Sitzung geöffnet oder gesperrt.");
        }
    }

    public async Task<ILocalLedgerSession> OpenAsync(
        LedgerOpenRequest request,
        CancellationToken ct = default)
    {
        var path = LocalFilePaths.Normalize(request.LedgerPath, ".ledger");
        // Both CreateNew and ConvertLegacyDatabase produce a new file at path; only OpenExisting
        // requires an existing one.
        var create = request.Mode is LedgerOpenMode.CreateNew
            or LedgerOpenMode.ConvertLegacyDatabase;
        if (!Enum.IsDefined(request.Mode))
            throw new ArgumentException("Unbekannter Dateivorgang.");
        if (create)
            LocalFilePaths.NewFile(path, ".ledger");
        else if (!File.Exists(path))
            throw new FileNotFoundException(
                "Die ausgewählte .ledger-Datei existiert nicht.");
        // Cancellation is checked before Acquire, so a cancelled request creates neither the
        // directory nor the lock file.
        ct.ThrowIfCancellationRequested();

        var lease = Acquire(path);
        LedgerKey? key = null;
        try
        {
            // NewFile runs again here, now while the lease is held.
            if (create) LocalFilePaths.NewFile(path, ".ledger");
            // For new files the request decides encryption; for existing files it is read from the
            // file header.
            var encrypted = create
                ? request.Encrypt
                : await LedgerFileProtection.IsEncryptedAsync(
                    path,
                    ct);
            // A plain file rejects both a key path and RememberKey instead of ignoring them.
            if (!encrypted
                && (!string.IsNullOrWhiteSpace(request.KeyFilePath)
                    || request.RememberKey))
                throw new InvalidDataException(
                    "Bei unverschlüsselten Dateien bitte die Schlüsselauswahl leer lassen und Merken ausschalten.");

            // A new encrypted file gets a freshly generated key, exported to the chosen path
            // before any data is written.
            if (create && encrypted)
            {
                if (string.IsNullOrWhiteSpace(request.KeyFilePath))
                    throw new ArgumentException(
                        "Bitte einen Speicherort für die neue Schlüsseldatei wählen.");
                key = LedgerKey.Generate();
                await key.ExportAsync(request.KeyFilePath, ct);
            }
            else if (encrypted)
            {
                // Without a key path, the key is looked up in the key store under the normalized
                // ledger path; a missing entry is an error.
                key = string.IsNullOrWhiteSpace(request.KeyFilePath)
                    ? await keyStore.LoadAsync(path, ct)
                        ?? throw new InvalidDataException(
                            "Bitte die passende Schlüsseldatei auswählen. Für diese Datei ist kein Schlüssel hinterlegt.")
                    : await LedgerKey.LoadAsync(request.KeyFilePath, ct);
            }

            var database = new LocalLedgerDatabase(
                path,
                key,
                !encrypted);
            string? possibleLegacy = null;
            if (request.Mode == LedgerOpenMode.ConvertLegacyDatabase)
            {
                possibleLegacy = LocalFilePaths.Normalize(
                    request.LegacyPath ?? "",
                    ".db");
                if (!File.Exists(possibleLegacy))
                    throw new FileNotFoundException(
                        "Die bisherige .db-Datei existiert nicht.");
                // The legacy .db file stays leased during the conversion, and the lease is
                // released when the block ends, even on the plaintext rejection just below.
                using (Acquire(possibleLegacy))
                {
                    if (!encrypted)
                        throw new ArgumentException(
                            "Die Altübernahme erzeugt weiterhin eine verschlüsselte Datei.");
                    // destinationAlreadyLeased is true because this call already holds the lease
                    // on path, and a second Acquire there would conflict with it.
                    await LedgerFileSession.CopyAsync(
                        new LocalLedgerDatabase(
                            possibleLegacy,
                            sourceKey: null,
                            allowPlaintext: false),
                        key,
                        path,
                        ct,
                        destinationAlreadyLeased: true);
                }
            }
            else if (request.Mode == LedgerOpenMode.CreateNew)
            {
                await database.InitializeAsync(ct);
            }

            // Only OpenExisting makes an opening backup; new and converted files have none, so
            // OpeningBackupPath stays null.
            var openingBackup = request.Mode == LedgerOpenMode.OpenExisting
                ? await LedgerOpeningBackup.CreateAsync(
                    database,
                    key,
                    ct)
                : null;
            // The upgrade runs for every mode, including freshly created and converted files.
            var upgradeBackup =
                await LedgerFileUpgrade.UpgradeAsync(
                    database,
                    key,
                    ct);

            // Only encrypted files are remembered, because key is null for plain ones.
            if (request.RememberKey && key is not null)
                await keyStore.SaveAsync(path, key, ct);
            return new LedgerFileSession(
                database,
                key,
                lease,
                keyStore,
                upgradeBackup,
                openingBackup);
        }
        catch
        {
            // On any failure the key and lease are released here; on success both pass to the
            // session, which disposes them.
            key?.Dispose();
            lease.Dispose();
            throw;
        }
    }
}

internal static class LedgerFileProtection
{
    /// <summary>
    /// Constant with no reference in this class.
    /// </summary>
    internal const int PlainApplicationId = 0x4C445350; // LDSP

    internal static async Task<bool> IsEncryptedAsync(
        string path,
        CancellationToken ct = default)
    {
        path = LocalFilePaths.Normalize(path, ".ledger");
        // FileShare.ReadWrite lets the header be read while other handles, such as a SQLite
        // connection, have the file open.
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        await using var _ = stream;
        // The SQLite database header is 100 bytes, so anything shorter cannot be a valid file in
        // either form.
        if (stream.Length < 100)
            throw new InvalidDataException(
                "Die .ledger-Datei ist zu kurz oder beschädigt.");
        var header = new byte[16];
        await stream.ReadExactlyAsync(header, ct);
        // A plain SQLite file starts with the 16-byte "SQLite format 3\0" magic; any other start
        // is treated as encrypted, not as damaged.
        return !header.AsSpan().SequenceEqual("SQLite format 3\0"u8);
    }
}

/// <summary>
/// Aktive Datendateisitzung. Die Datenbankverbindung ist in allen
/// Application-Ports verborgen.
/// </summary>
public sealed class LedgerFileSession : ILocalLedgerSession
{
    private readonly LedgerKey? key;
    private readonly FileStream lease;
    private readonly ILocalKeyStore keyStore;
    private bool disposed;

    public LocalLedgerDatabase Database { get; }
    public string FilePath => Database.FilePath;
    /// <summary>
    /// Encryption is derived from the key: OpenAsync passes a key only for encrypted files.
    /// </summary>
    public bool IsEncrypted => key is not null;
    public string KeyFingerprint =>
        key?.Fingerprint ?? "Keine – unverschlüsselte Datei";
    /// <summary>
    /// Always false for plain files, without consulting the key store.
    /// </summary>
    public bool IsKeyRemembered =>
        IsEncrypted && keyStore.Contains(FilePath);
    public Task<bool> RequiresKeyForFileAsync(
        string source,
        CancellationToken ct = default) =>
        LedgerFileProtection.IsEncryptedAsync(source, ct);
    public string? UpgradeBackupPath { get; }
    public string? OpeningBackupPath { get; }

    internal LedgerFileSession(
        LocalLedgerDatabase database,
        LedgerKey? key,
        FileStream lease,
        ILocalKeyStore keyStore,
        string? upgradeBackupPath = null,
        string? openingBackupPath = null)
    {
        Database = database;
        this.key = key;
        this.lease = lease;
        this.keyStore = keyStore;
        UpgradeBackupPath = upgradeBackupPath;
        OpeningBackupPath = openingBackupPath;
    }

    public Task BackupAsync(
        string destination,
        CancellationToken ct = default)
    {
        Check();
        return CopyAsync(Database, key, destination, ct);
    }

    public Task RestoreCopyAsync(
        string source,
        string keyFile,
        string destination,
        CancellationToken ct = default)
    {
        Check();
        return LedgerFileManager.RestoreCopyAsync(
            source,
            keyFile,
            destination,
            ct);
    }

    public Task ExportKeyAsync(
        string destination,
        CancellationToken ct = default)
    {
        Check();
        return (key
            ?? throw new InvalidOperationException(
                "Eine unverschlüsselte Datei besitzt keinen Schlüssel."))
            .ExportAsync(destination, ct);
    }

    public async Task RememberKeyAsync(
        bool remember,
        CancellationToken ct = default)
    {
        Check();
        if (key is null)
            throw new InvalidOperationException(
                "Eine unverschlüsselte Datei besitzt keinen Schlüssel.");
        if (remember) await keyStore.SaveAsync(FilePath, key, ct);
        else keyStore.Forget(FilePath);
    }

    private void Check() =>
        ObjectDisposedException.ThrowIf(disposed, this);

    /// <summary>
    /// Repeated calls do nothing; afterwards every member that calls Check throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lease.Dispose();
        key?.Dispose();
    }

    /// <summary>
    /// The destination is never written directly: a hidden partial file in the same directory is
    /// filled, validated, flushed and then renamed, so an interrupted copy leaves no half-written
    /// destination.
    /// </summary>
    internal static async Task CopyAsync(
        LocalLedgerDatabase source,
        LedgerKey? destinationKey,
        string destination,
        CancellationToken ct,
        bool destinationAlreadyLeased = false)
    {
        // A plain copy of an encrypted source is refused, so a backup can never lose encryption.
        if (source.IsEncrypted && destinationKey is null)
            throw new InvalidOperationException(
                "Eine verschlüsselte Datei darf nicht als unverschlüsselte Sicherung ausgegeben werden.");
        destination = LocalFilePaths.NewFile(destination, ".ledger");
        // When the caller already leases the destination, no second lease is taken; otherwise the
        // destination is leased until the copy ends.
        using var leaseTarget = destinationAlreadyLeased
            ? null
            : LedgerFileManager.Acquire(destination);
        await LedgerFileValidation.ValidateAsync(source, ct, true);
        // Writes to a uniquely named hidden file in the destination directory, for example
        // ".renmevik-" plus 32 hex digits plus ".partial". The destination name only appears
        // through the rename below.
        var partial = Path.Combine(
            Path.GetDirectoryName(destination)!,
            ".renmevik-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            LocalFilePaths.NewFile(destination, ".ledger");
            var target = new LocalLedgerDatabase(
                partial,
                destinationKey,
                destinationKey is null);
            await using (var sourceConnection = source.Connection(
                SqliteOpenMode.ReadOnly))
            {
                await sourceConnection.OpenAsync(ct);
                ct.ThrowIfCancellationRequested();
                // The SQLite backup API serves when the source is encrypted or the target is
                // plain; a plain source with an encrypted target instead goes through VACUUM INTO
                // a URI that carries the cipher settings and the URI-escaped key password.
                if (source.IsEncrypted || destinationKey is null)
                {
                    await using var targetConnection = target.Connection();
                    await targetConnection.OpenAsync(ct);
                    sourceConnection.BackupDatabase(targetConnection);
                }
                else
                {
                    await using var vacuum = sourceConnection.CreateCommand();
                    // Keeps VACUUM's temporary data in memory instead of in temporary files on
                    // disk.
                    vacuum.CommandText = "PRAGMA temp_store=MEMORY";
                    await vacuum.ExecuteNonQueryAsync(ct);
                    vacuum.CommandText = "VACUUM INTO $destination";
                    vacuum.Parameters.AddWithValue(
                        "$destination",
                        new Uri(partial).AbsoluteUri
                        + "?cipher=chacha20&kdf_iter=64007&legacy=0&plaintext_header_size=0&key="
                        + Uri.EscapeDataString(destinationKey.Password));
                    // Clearing the parameters removes the URI holding the key from the command
                    // once it has run, even when it fails.
                    try { await vacuum.ExecuteNonQueryAsync(ct); }
                    finally { vacuum.Parameters.Clear(); }
                }
            }
            // The written copy is opened and validated with destinationKey before it may replace
            // anything.
            await LedgerFileValidation.ValidateAsync(target, ct, true);
            ct.ThrowIfCancellationRequested();
            // Flush(true) forces the partial file's data to disk before the rename makes it
            // visible.
            using (var written = new FileStream(
                partial,
                FileMode.Open,
                FileAccess.Write,
                FileShare.None))
                written.Flush(true);
            // overwrite: false makes the move fail if a file has appeared at the destination in
            // the meantime.
            File.Move(partial, destination, overwrite: false);
        }
        finally
        {
            // Removes the partial file and any SQLite sidecar files left by a failed copy; after a
            // successful move only leftover sidecars can remain.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                if (File.Exists(partial + suffix))
                    File.Delete(partial + suffix);
        }
    }
}
