/*
 * Keeps one ledger key plus JSON metadata per ledger in a file encrypted with Windows DPAPI for
 * the current user. The file is named by the SHA-256 of the normalized, upper-cased ledger path.
 * The plaintext is a 4-byte little-endian metadata length, then the metadata JSON, then the 32 key
 * bytes. ReadFileAsync decrypts this layout, checks every part, and returns the key only when its
 * fingerprint matches the metadata. WriteAsync builds the same layout, encrypts it and replaces
 * the target through a staged file.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Application.DataFiles;

namespace RenmeVik.Infrastructure.DataFiles;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ManagedLedgerKeys
{
    internal const string Suffix = ".entry.protected";
    private static readonly byte[] Entropy = "RenmeVik.KeyCatalog.v1"u8.ToArray();
    internal sealed record Metadata(int Version, string LedgerPath, string DisplayName, string Fingerprint, DateTimeOffset VerifiedUtc);
    internal static bool SameKey(LedgerKey left, LedgerKey right) => left.Matches(right);
    internal static string PathFor(string directory, string path)
    {
        var identity = LocalFilePaths.Normalize(path, ".ledger");
        // Upper-casing before hashing makes paths that differ only in letter case share one entry,
        // and the hex form of the 32-byte hash gives a 64-character name.
        var hash = System.Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity.ToUpperInvariant())));
        return Path.Combine(directory, hash + Suffix);
    }
    internal static async Task<(Metadata Metadata, LedgerKey Key)> ReadAsync(string directory, string path, CancellationToken ct)
        => await ReadFileAsync(directory, PathFor(directory, path), path, ct);
    internal static async Task<(Metadata Metadata, LedgerKey Key)> ReadFileAsync(string directory, string file, string? expected, CancellationToken ct)
    {
        var size = new FileInfo(file).Length;
        // The size is checked before the whole file is read into memory; anything outside 32 to
        // 16384 bytes is rejected unread.
        if (size is < 32 or > 16384) throw new InvalidDataException("Ungültiger Eintrag der Schlüsselverwaltung. Originale bleiben erhalten.");
        var encrypted = await File.ReadAllBytesAsync(file, ct);
        byte[] payload;
        // Decryption fails for another Windows account or for damaged bytes; both become
        // InvalidDataException.
        try { payload = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { throw new InvalidDataException("Ein Schlüsselverwaltungseintrag kann mit diesem Windows-Konto nicht gelesen werden."); }
        try
        {
            // The smallest layout is the 4-byte length prefix plus the 32 key bytes.
            if (payload.Length < 4 + 32) throw new InvalidDataException("Unvollständiger Schlüsselverwaltungseintrag.");
            var metadataLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
            // The length must account for the payload exactly: a prefix of 200 needs a payload of
            // 4 + 200 + 32 = 236 bytes. The lower bound 2 is the shortest JSON object.
            if (metadataLength is < 2 or > 12000 || payload.Length != 4 + metadataLength + 32) throw new InvalidDataException("Ungültiger Schlüsselverwaltungseintrag.");
            var metadata = JsonSerializer.Deserialize<Metadata>(payload.AsSpan(4, metadataLength)) ?? throw new InvalidDataException("Fehlende Schlüsselzuordnung.");
            // The entry must sit at the file name derived from its own LedgerPath, so a renamed or
            // copied entry fails. If a path was expected, it must match too. VerifiedUtc may lie
            // at most five minutes ahead of the clock, and DisplayName must come back unchanged
            // from KeyCatalogService.Name.
            if (metadata.Version != 1 || metadata.LedgerPath is null || metadata.DisplayName is null || metadata.Fingerprint is null
                || metadata.VerifiedUtc <= DateTimeOffset.UnixEpoch || metadata.VerifiedUtc > DateTimeOffset.UtcNow.AddMinutes(5)
                || KeyCatalogService.Name(metadata.DisplayName) != metadata.DisplayName
                || !Path.GetFullPath(file).Equals(PathFor(directory, metadata.LedgerPath), StringComparison.OrdinalIgnoreCase)
                || (expected is not null && !LocalFilePaths.Normalize(expected, ".ledger").Equals(metadata.LedgerPath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Schlüsselzuordnung ist ungültig oder gehört zu einer anderen Datei.");
            // ToArray copies the key bytes so the copy can be zeroed in the finally block once the
            // key is built.
            var keyBytes = payload.AsSpan(4 + metadataLength, 32).ToArray();
            // On a fingerprint mismatch the key is disposed before the throw, so the caller
            // receives a key only on success and must dispose it.
            try { var key = LedgerKey.FromBytes(keyBytes); if (key.Fingerprint != metadata.Fingerprint) { key.Dispose(); throw new InvalidDataException("Schlüsselkennung und Zuordnung stimmen nicht überein."); } return (metadata, key); }
            finally { CryptographicOperations.ZeroMemory(keyBytes); }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw new InvalidDataException("Ungültige Metadaten der Schlüsselzuordnung."); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    internal static async Task WriteAsync(string directory, Metadata metadata, LedgerKey key, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        var metadataBytes = JsonSerializer.SerializeToUtf8Bytes(metadata);
        var payload = new byte[4 + metadataBytes.Length + 32];
        var keyBytes = key.CopyBytes();
        byte[] encrypted;
        // Whether or not Protect succeeds, the finally block zeroes the payload, the key copy and
        // the metadata bytes.
        try
        {
            BinaryPrimitives.WriteInt32LittleEndian(payload, metadataBytes.Length);
            metadataBytes.CopyTo(payload, 4);
            keyBytes.CopyTo(payload, 4 + metadataBytes.Length);
            encrypted = ProtectedData.Protect(payload, Entropy, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(payload); CryptographicOperations.ZeroMemory(keyBytes); CryptographicOperations.ZeroMemory(metadataBytes); }
        var target = PathFor(directory, metadata.LedgerPath);
        // A random staging name together with CreateNew keeps concurrent writers from sharing a
        // partial file.
        var staged = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Flush(true) pushes the bytes to disk before the move makes them visible under
                // the target name.
                await stream.WriteAsync(encrypted, ct); await stream.FlushAsync(ct); stream.Flush(true);
            }
            // Cancellation is checked before the move, so a cancelled write leaves any existing
            // target untouched, and the finally block removes the staged file.
            ct.ThrowIfCancellationRequested();
            File.Move(staged, target, true);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
}
