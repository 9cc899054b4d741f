/*
 * Stores ledger encryption keys in the desktop secret service, one item per ledger path, looked up
 * by a SHA-256 hash of the normalized path. Each item's secret is the 32 raw key bytes followed by
 * JSON metadata. Public operations run under one process-wide semaphore. Import, adopt and verify
 * first open the ledger with the key to prove the key fits, and only then write the item. Reads
 * decode and validate every item, and unreadable items are counted as invalid instead of being
 * returned.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenmeVik.Application.DataFiles;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace RenmeVik.Infrastructure.DataFiles;

public sealed class LinuxLedgerKeyStore(string? activeFile = null) : ILocalKeyStore, ILedgerKeyCatalog
{
    /// <summary>
    /// Serialized as JSON after the key bytes; Decode accepts only Version 1 and a Path already in
    /// normalized form.
    /// </summary>
    private sealed record KeyMetadata(int Version, string Path, string Name, string Fingerprint,
                                      DateTimeOffset VerifiedUtc);
    /// <summary>
    /// Owns the decoded key, so disposing the entry disposes the key.
    /// </summary>
    private sealed record StoredEntry(KeyMetadata Metadata, LedgerKey Key) : IDisposable
    {
        public void Dispose() => Key.Dispose();
    }

    /// <summary>
    /// Static, so the gate serializes catalog operations across all instances in the process, not
    /// just within one store.
    /// </summary>
    private static readonly SemaphoreSlim CatalogGate = new(1);

    /// <summary>
    /// Byte length of the key prefix in each stored secret; the metadata JSON starts at this
    /// offset.
    /// </summary>
    private const int KeyLength = 32;
    /// <summary>
    /// Normalized once here so the equality check in AcquireForVerification compares the same path
    /// form as callers' normalized paths.
    /// </summary>
    private readonly string? activeFile = activeFile is null ? null : Normalize(activeFile);

    public bool Contains(string ledgerPath)
    {
        string hash = HashPath(Normalize(ledgerPath));
        try
        {
            // Runs without the catalog gate and only counts items under the path hash; it does not
            // decode or validate them.
            return LinuxSecretService.Run(false, default, service => service.WithItems(hash, false, items => items.Count > 0));
        }
        catch (LedgerFileException)
        {
            // A LedgerFileException from the secret service is reported as "no key" rather than
            // rethrown.
            return false;
        }
    }
    public Task<LedgerKey?> LoadAsync(string ledgerPath, CancellationToken ct = default) =>
        WithCatalogAsync(async () => (await ReadAsync(Normalize(ledgerPath), ct))?.Key, ct);
    public Task SaveAsync(string ledgerPath, LedgerKey key, CancellationToken ct = default) =>
        WithCatalogAsync(() => StoreAsync(Normalize(ledgerPath), key, null, DateTimeOffset.UtcNow, ct), ct);
    /// <summary>
    /// Blocks the calling thread until ForgetAsync, including its wait on the catalog gate,
    /// completes.
    /// </summary>
    public void Forget(string ledgerPath) => ForgetAsync(ledgerPath).GetAwaiter().GetResult();

    public Task<LedgerKeyListing> ListAsync(CancellationToken ct = default) =>
        WithCatalogAsync(() => Task.Run(() => LinuxSecretService.Run(true, ct, service =>
            service.WithItems<LedgerKeyListing>(null, true, items =>
            {
                var entries = new List<LedgerKeyEntry>();
                int invalid = 0;
                foreach (nint item in items)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Decode checks the item's metadata against its own stored hash, so a
                        // corrupt item throws InvalidDataException and is counted below instead of
                        // aborting the listing.
                        using var entry = Decode(item);
                        var meta = entry.Metadata;
                        entries.Add(new LedgerKeyEntry(meta.Path, meta.Name, meta.Fingerprint,
                            meta.VerifiedUtc, File.Exists(meta.Path)));
                    }
                    catch (InvalidDataException)
                    {
                        invalid++;
                    }
                }
                // Entries that decoded fine but share a path are ambiguous, so every member of
                // such a group is counted as invalid. For example, three valid items where two
                // share a path add 2 to invalid and leave 1 listed entry.
                var duplicateGroups = entries.GroupBy(entry => entry.LedgerPath,
                                                      StringComparer.Ordinal).ToArray();
                invalid += duplicateGroups.Where(group => group.Count() > 1).Sum(group => group.Count());
                // Only single-entry paths are listed, sorted by display name ignoring case, then
                // by path ordinally.
                return new LedgerKeyListing(
                    [.. entries
                        .GroupBy(entry => entry.LedgerPath, StringComparer.Ordinal)
                        .Where(group => group.Count() == 1).Select(group => group.Single())
                        .OrderBy(entry => entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(entry => entry.LedgerPath, StringComparer.Ordinal)],
                    0, invalid);
            }))), ct);

    public Task ImportAsync(string ledgerPath, string keyFile, string? displayName,
                            CancellationToken ct = default)
    {
        return WithCatalogAsync(async () =>
        {
            string path = Normalize(ledgerPath);
            string? name = KeyCatalogService.Name(displayName);
            using LedgerKey key = await LedgerKey.LoadAsync(keyFile, ct);
            // The lease is held until the import finishes, covering both verification and the
            // store.
            using var lease = AcquireForVerification(path);
            await VerifyKeyAsync(path, key, ct);
            // Reached only if VerifyKeyAsync did not throw, so a key that fails to open the ledger
            // is never saved.
            await StoreAsync(path, key, name, DateTimeOffset.UtcNow, ct);
        }, ct);
    }

    public Task AdoptAsync(string ledgerPath, string? displayName, CancellationToken ct = default) =>
        VerifyEntryAsync(ledgerPath, KeyCatalogService.Name(displayName), ct);

    public Task VerifyAsync(string ledgerPath, CancellationToken ct = default) =>
        VerifyEntryAsync(ledgerPath, null, ct);

    /// <summary>
    /// Re-verifies the stored key against the file and refreshes the verification time. A null name
    /// keeps the existing name.
    /// </summary>
    private Task VerifyEntryAsync(string ledgerPath, string? name, CancellationToken ct)
    {
        return WithCatalogAsync(async () =>
        {
            string path = Normalize(ledgerPath);
            using StoredEntry entry = await RequireEntryAsync(path, ct);
            using var lease = AcquireForVerification(path);
            await VerifyKeyAsync(path, entry.Key, ct);
            // requireExisting makes the store fail if the entry was removed between the read and
            // this write, instead of recreating it.
            await StoreAsync(path, entry.Key, name, DateTimeOffset.UtcNow, ct, true);
        }, ct);
    }

    public Task RenameAsync(string ledgerPath, string? displayName, CancellationToken ct = default) =>
        WithCatalogAsync(async () =>
        {
            string path = Normalize(ledgerPath);
            string? name = KeyCatalogService.Name(displayName);
            using StoredEntry entry = await RequireEntryAsync(path, ct);
            // Keeps the previous VerifiedUtc, so renaming does not count as a new verification.
            await StoreAsync(path, entry.Key, name, entry.Metadata.VerifiedUtc, ct, true);
        }, ct);

    public Task ForgetAsync(string ledgerPath, CancellationToken ct = default) =>
        WithCatalogAsync(() => Task.Run(() => LinuxSecretService.Run(true, ct, service =>
            service.WithItems(HashPath(Normalize(ledgerPath)), true, items =>
            {
                // Zero means no item exists, so forgetting an unknown path succeeds silently. Two
                // or more items throw from SingleItem.
                nint item = SingleItem(items);
                if (item != 0) service.Delete(item);
                return true;
            }))), ct);

    private FileStream? AcquireForVerification(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Die ausgewählte Buchhaltungsdatei wurde nicht gefunden.");
        // No lease is taken for the active file; any other path is acquired through
        // LedgerFileManager.
        return path == activeFile ? null : LedgerFileManager.Acquire(path);
    }

    private static async Task VerifyKeyAsync(string path, LedgerKey key, CancellationToken ct)
    {
        try
        {
            await LedgerFileValidation.ValidateAsync(new LocalLedgerDatabase(path, key, false), ct, true);
        }
        catch (SqliteException)
        {
            // Any SQLite failure while validating is reported as a key mismatch or a damaged file.
            throw new InvalidDataException(
                "Schlüssel und Datei passen nicht zusammen oder die Datei ist beschädigt. Die Zuordnung wurde nicht gespeichert.");
        }
    }
    private static Task<StoredEntry?> ReadAsync(string path, CancellationToken ct) =>
        Task.Run(() => LinuxSecretService.Run(true, ct,
            service => service.WithItems(HashPath(path), true, items =>
            {
                // Passing the path lets Decode reject an item whose metadata names a different
                // path.
                nint item = SingleItem(items);
                return item == 0 ? null : Decode(item, path);
            })), ct);

    private static async Task<StoredEntry> RequireEntryAsync(string path, CancellationToken ct) =>
        await ReadAsync(path, ct) ?? throw new LedgerFileException(
            "Für diese Buchhaltungsdatei ist kein Schlüssel hinterlegt.");

    /// <summary>
    /// Writes into the existing item when there is one; otherwise item is 0 and the service
    /// receives 0.
    /// </summary>
    private static Task StoreAsync(string path, LedgerKey key, string? name,
                                   DateTimeOffset verified, CancellationToken ct,
                                   bool requireExisting = false) =>
        Task.Run(() => LinuxSecretService.Run(true, ct, service =>
            service.WithItems(HashPath(path), true, items =>
            {
                nint item = SingleItem(items);
                using StoredEntry? current = item == 0 ? null : Decode(item, path);
                if (requireExisting && current is null)
                    throw new LedgerFileException("Die Zuordnung wurde inzwischen entfernt.");
                // The same path may only be rewritten with the same key. Replacing a key requires
                // forgetting the old entry first.
                if (current is not null && !key.Matches(current.Key))
                    throw new InvalidDataException(
                        "Für diesen Pfad ist ein anderer Schlüssel hinterlegt. Entferne zuerst die bisherige Zuordnung über die Schlüsselverwaltung.");
                // Name precedence is the given name, then the stored name, then a name derived
                // from the file name.
                var metadata = new KeyMetadata(1, path, name ?? current?.Metadata.Name ?? DefaultName(path),
                    key.Fingerprint, verified);
                byte[] metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata);
                byte[] keyBytes = key.CopyBytes();
                // Layout is the 32 key bytes at offset 0, then the UTF-8 JSON metadata.
                byte[] payload = new byte[KeyLength + metadataBytes.Length];
                try
                {
                    // Payloads over 16 KiB (16384 bytes) are rejected before any bytes are copied
                    // in.
                    if (payload.Length > 16 * 1024)
                        throw new InvalidDataException("Der Schlüsselbundeintrag ist zu groß.");
                    keyBytes.CopyTo(payload, 0);
                    metadataBytes.CopyTo(payload, KeyLength);
                    service.Store(HashPath(path), item, payload);
                }
                finally
                {
                    // The payload, key copy and metadata buffers are zeroed whether the store
                    // succeeds or throws.
                    CryptographicOperations.ZeroMemory(payload);
                    CryptographicOperations.ZeroMemory(keyBytes);
                    CryptographicOperations.ZeroMemory(metadataBytes);
                }
                return true;
            })), ct);

    private static StoredEntry Decode(nint item, string? expectedPath = null)
    {
        byte[] payload = LinuxSecretService.Read(item);
        try
        {
            // A payload shorter than 32 bytes makes AsSpan throw ArgumentOutOfRangeException. That
            // is an ArgumentException, so it surfaces as InvalidDataException below.
            var metadata = JsonSerializer.Deserialize<KeyMetadata>(payload.AsSpan(KeyLength));
            // Checks include that the path's hash equals the hash recorded on the item itself.
            // This catches metadata that was moved under another path.
            if (metadata is null || metadata.Version != 1 || metadata.Path is null
                || metadata.Name is null || metadata.VerifiedUtc <= DateTimeOffset.UnixEpoch
                || !string.Equals(Normalize(metadata.Path), metadata.Path, StringComparison.Ordinal)
                || !string.Equals(HashPath(metadata.Path), LinuxSecretService.PathHash(item), StringComparison.Ordinal)
                || (expectedPath is not null && metadata.Path != expectedPath)
                || KeyCatalogService.Name(metadata.Name) != metadata.Name)
                throw new InvalidDataException("Ungültige Zuordnung im Desktop-Schlüsselbund.");
            var key = LedgerKey.FromBytes(payload.AsSpan(0, KeyLength));
            // The fingerprint stored in the metadata must match the one computed from the key
            // bytes. On mismatch the key is disposed before throwing, since no entry takes
            // ownership of it.
            if (key.Fingerprint != metadata.Fingerprint)
            {
                key.Dispose();
                throw new InvalidDataException("Der Fingerabdruck der Schlüsselzuordnung stimmt nicht überein.");
            }
            return new StoredEntry(metadata, key);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // JSON and argument errors from parsing or key construction are normalized into one
            // exception type that callers already handle.
            throw new InvalidDataException("Ungültiger Eintrag im Desktop-Schlüsselbund.");
        }
        finally
        {
            // The secret bytes are zeroed on every exit path, after the key has been built from
            // them.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Returns 0 when there are no items, the single item when there is one, and throws when there
    /// are more. Zero therefore doubles as "not found".
    /// </summary>
    private static nint SingleItem(IReadOnlyList<nint> items) => items.Count switch
    {
        0 => 0,
        1 => items[0],
        _ => throw new InvalidDataException(
            "Für diesen Pfad enthält der Desktop-Schlüsselbund mehrere Einträge. Prüfe die Zuordnungen im Schlüsselbund.")
    };

    private static string Normalize(string path) => LocalFilePaths.Normalize(path, ".ledger");
    /// <summary>
    /// Produces a 64-character uppercase hex string of the UTF-8 path's SHA-256, used as the lookup
    /// key in the secret service.
    /// </summary>
    private static string HashPath(string path) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
    /// <summary>
    /// Uses the file name without extension, with control characters removed, cut to 100 characters
    /// and trimmed. For example, "/data/Verein.ledger" yields "Verein", and an empty result falls
    /// back to "Buchhaltung".
    /// </summary>
    private static string DefaultName(string path)
    {
        string name = new string(Path.GetFileNameWithoutExtension(path).Where(character => !char.IsControl(character)).Take(100).ToArray()).Trim();
        return name.Length == 0 ? "Buchhaltung" : name;
    }

    private static async Task WithCatalogAsync(Func<Task> action, CancellationToken ct)
    {
        // The wait sits outside the try, so Release runs only after the gate was actually
        // acquired. A cancelled wait throws without releasing.
        await CatalogGate.WaitAsync(ct).ConfigureAwait(false);
        try { await action().ConfigureAwait(false); }
        finally { CatalogGate.Release(); }
    }
    private static async Task<T> WithCatalogAsync<T>(Func<Task<T>> action, CancellationToken ct)
    {
        await CatalogGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await action().ConfigureAwait(false); }
        finally { CatalogGate.Release(); }
    }
}
