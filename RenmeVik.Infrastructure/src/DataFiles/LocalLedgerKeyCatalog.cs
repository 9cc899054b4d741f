/*
 * Keeps a per-PC catalog of ledger keys on Windows: a WindowsKeyStore holds the keys, and entry
 * files in its directory record each ledger's path, display name, fingerprint and last
 * verification time. Import, adopt and verify all go through VerifyAndSaveAsync, which opens the
 * ledger with the key before anything is written. Rename only rewrites the entry, and forget
 * delegates to the store.
 */
using RenmeVik.Application.DataFiles;
using System.Runtime.Versioning;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace RenmeVik.Infrastructure.DataFiles;

[SupportedOSPlatform("windows")]
public sealed class LocalLedgerKeyCatalog(WindowsKeyStore store, string? activeFile = null) : ILedgerKeyCatalog
{
    /// <summary>
    /// Normalized once so VerifyAndSaveAsync can compare it with other normalized paths; a
    /// non-local or non-.ledger active file throws here, at construction.
    /// </summary>
    private readonly string? active = activeFile is null ? null : LocalFilePaths.Normalize(activeFile, ".ledger");

    public async Task<LedgerKeyListing> ListAsync(CancellationToken ct = default)
    {
        var entries = new List<LedgerKeyEntry>();
        int damaged = 0;
        if (!Directory.Exists(store.DirectoryPath)) return new LedgerKeyListing(entries, 0, 0);
        foreach (string file in Directory.GetFiles(store.DirectoryPath, "*.entry.protected"))
        {
            ct.ThrowIfCancellationRequested();
            // An entry that fails to read with IO, format or access errors is counted as damaged
            // instead of aborting the listing. Its key is disposed at once because only metadata
            // is returned.
            try
            {
                var (metadata, key) = await ManagedLedgerKeys.ReadFileAsync(store.DirectoryPath, file, null, ct);
                using (key)
                    entries.Add(new LedgerKeyEntry(metadata.LedgerPath, metadata.DisplayName, metadata.Fingerprint, metadata.VerifiedUtc, File.Exists(metadata.LedgerPath)));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { damaged++; }
        }
        // Maps each listed entry to its store file name by dropping ".entry". The "*.protected"
        // pattern also matches entry files, so those are excluded explicitly, and what remains
        // unmatched is counted as old.
        var paths = entries.Select(x => ManagedLedgerKeys.PathFor(store.DirectoryPath, x.LedgerPath).Replace(".entry.protected", ".protected", StringComparison.Ordinal)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int old = Directory.GetFiles(store.DirectoryPath, "*.protected").Count(x => !x.EndsWith(".entry.protected", StringComparison.OrdinalIgnoreCase) && !paths.Contains(x));
        return new LedgerKeyListing(entries.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray(), old, damaged);
    }
    public async Task ImportAsync(string ledgerPath, string keyFile, string? displayName, CancellationToken ct = default)
    {
        using LedgerKey key = await LedgerKey.LoadAsync(keyFile, ct);
        await VerifyAndSaveAsync(ledgerPath, key, KeyCatalogService.Name(displayName), ct);
    }
    public async Task AdoptAsync(string ledgerPath, string? displayName, CancellationToken ct = default)
    {
        using LedgerKey key = await store.LoadAsync(ledgerPath, ct) ?? throw new InvalidDataException("Für diese Datei ist noch kein Schlüssel auf diesem PC hinterlegt. Bitte die passende Schlüsseldatei auswählen.");
        await VerifyAndSaveAsync(ledgerPath, key, KeyCatalogService.Name(displayName), ct);
    }
    private async Task VerifyAndSaveAsync(string ledgerPath, LedgerKey key, string name, CancellationToken ct)
    {
        string path = LocalFilePaths.Normalize(ledgerPath, ".ledger");
        if (!File.Exists(path)) throw new FileNotFoundException("Die ausgewählte Ledger-Datei wurde nicht gefunden.");
        using FileStream? lease = path.Equals(active, StringComparison.OrdinalIgnoreCase) ? null : LedgerFileManager.Acquire(path);
        // Opening the database with the key, with older versions allowed, is the check that key
        // and ledger match. The ledger is leased for the check unless it equals the active file,
        // compared case-insensitively after normalization.
        try { await LedgerFileValidation.ValidateAsync(new LocalLedgerDatabase(path, key, false), ct, allowOlder: true); }
        catch (SqliteException) { throw new InvalidDataException("Schlüssel und Datei passen nicht zusammen oder die Datei ist beschädigt. Es wurde keine Zuordnung gespeichert."); }
        using var old = await store.LoadAsync(path, ct);
        // A different stored key for the path aborts before anything is written, so this method
        // leaves an existing mapping intact; the same key continues.
        if (old is not null && !ManagedLedgerKeys.SameKey(old, key)) throw new InvalidDataException("Für diesen Pfad ist ein anderer Schlüssel hinterlegt. Die vorhandene Zuordnung bleibt erhalten; zuerst ausdrücklich unter Sicherheit entfernen.");
        // The store is written only when no legacy entry exists for the path. The catalog entry is
        // rewritten in every case, with the current UTC time as its verification time.
        if (!store.HasLegacy(path)) await store.SaveAsync(path, key, ct);
        await ManagedLedgerKeys.WriteAsync(store.DirectoryPath, new ManagedLedgerKeys.Metadata(1, path, name, key.Fingerprint, DateTimeOffset.UtcNow), key, ct);
    }
    public async Task VerifyAsync(string ledgerPath, CancellationToken ct = default)
    {
        var (metadata, key) = await ManagedLedgerKeys.ReadAsync(store.DirectoryPath, ledgerPath, ct);
        // Re-verifies with the catalogued key and keeps the display name, so a successful run
        // mainly refreshes the verification time.
        using (key) await VerifyAndSaveAsync(ledgerPath, key, metadata.DisplayName, ct);
    }
    public async Task RenameAsync(string ledgerPath, string? displayName, CancellationToken ct = default)
    {
        var (metadata, key) = await ManagedLedgerKeys.ReadAsync(store.DirectoryPath, ledgerPath, ct);
        // Renaming skips validation and rewrites the entry with the same key and all other fields
        // unchanged.
        using (key) await ManagedLedgerKeys.WriteAsync(store.DirectoryPath, metadata with { DisplayName = KeyCatalogService.Name(displayName) }, key, ct);
    }
    public Task ForgetAsync(string ledgerPath, CancellationToken ct = default) { ct.ThrowIfCancellationRequested(); store.Forget(LocalFilePaths.Normalize(ledgerPath, ".ledger")); return Task.CompletedTask; }
}
