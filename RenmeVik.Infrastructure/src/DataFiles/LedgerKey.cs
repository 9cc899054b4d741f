/*
 * Holds a 32-byte secret in a wipeable array. The secret is created at random or from exactly 32
 * given bytes. It is exposed only as copies, a Base64 password, a constant-time comparison and a
 * short SHA-256 fingerprint. ExportAsync writes the key as a small JSON document into a new file
 * by way of a staged temporary file, and LoadAsync reads such a document back after checking its
 * size, format, version and cipher. Once Dispose has zeroed and dropped the array, every accessor
 * throws ObjectDisposedException, so callers must finish using the key before disposing it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeVik.Infrastructure.DataFiles;

/// <summary>256-bit GDesk file key. The string form is intentionally redacted.</summary>
public sealed class LedgerKey : IDisposable
{
    private byte[]? bytes;
    public const string Cipher = "sqlite3mc-chacha20-v1";

    private LedgerKey(byte[] value) => bytes = value;
    public static LedgerKey Generate() => new(RandomNumberGenerator.GetBytes(32));
    internal static LedgerKey FromBytes(ReadOnlySpan<byte> value)
        => value.Length == 32 ? new(value.ToArray()) : throw new InvalidDataException("Ungültige Länge des GDesk-Schlüssels.");
    /// <summary>
    /// Returns a fresh array, so callers can wipe or keep their copy without touching this key's
    /// own buffer.
    /// </summary>
    internal byte[] CopyBytes() => (bytes ?? throw new ObjectDisposedException(nameof(LedgerKey))).ToArray();
    /// <summary>
    /// FixedTimeEquals takes the same time no matter where the bytes differ. Both keys must still
    /// be undisposed, and because each holds exactly 32 bytes the lengths always match.
    /// </summary>
    internal bool Matches(LedgerKey other) => CryptographicOperations.FixedTimeEquals(
        bytes ?? throw new ObjectDisposedException(nameof(LedgerKey)), other.bytes ?? throw new ObjectDisposedException(nameof(LedgerKey)));
    internal string Password => Convert.ToBase64String(bytes ?? throw new ObjectDisposedException(nameof(LedgerKey)));
    /// <summary>
    /// Keeps the first 16 hex characters, which are 8 of the 32 hash bytes, so a key can be told
    /// apart from others without revealing it.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(bytes ?? throw new ObjectDisposedException(nameof(LedgerKey)))).Substring(0, 16);
    public override string ToString() => "GDesk-Schlüssel (geheim)";

    // Wipes the key material even if this key was never written to an exported file.
    public void Dispose()
    {
        if (bytes is not null)
            CryptographicOperations.ZeroMemory(bytes);
        bytes = null;
    }

    public async Task ExportAsync(string path, CancellationToken ct = default)
    {
        path = LocalFilePaths.NewFile(path, ".ledgerkey");
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new KeyDocument("RenmeVik.Key", 1, Cipher, Password));
        // File.Move without overwrite is the replay protection: an existing (old) key backup is never
        // silently replaced. Write via a staged file + rename so a crash never leaves a
        // half-written key that shadows a valid one.
        string staged = Path.Combine(Path.GetDirectoryName(path)!, ".renmevik-key-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            // CreateNew fails if the randomly named staged file already exists. On Unix the file
            // is created readable and writable by its owner only.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var file = new FileStream(staged, options))
            {
                await file.WriteAsync(payload, ct);
                await file.FlushAsync(ct);
                file.Flush(flushToDisk: true);
            }
            // If cancellation arrives after the write, path is left untouched and the finally
            // block removes the staged file.
            ct.ThrowIfCancellationRequested();
            File.Move(staged, path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            // After a successful Move the staged file no longer exists, so this only deletes what
            // a failed or cancelled export left behind.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    public static async Task<LedgerKey> LoadAsync(string path, CancellationToken ct = default)
    {
        path = LocalFilePaths.Normalize(path, ".ledgerkey");
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 80 to 4096 byte range rejects empty or oversized files before the buffer is
        // allocated.
        if (file.Length is < 80 or > 4096) throw new InvalidDataException("Keine gültige GDesk-Schlüsseldatei.");
        var payload = new byte[file.Length];
        try
        {
            await file.ReadExactlyAsync(payload, ct);
            var doc = JsonSerializer.Deserialize<KeyDocument>(payload);
            if (doc?.Format != "RenmeVik.Key" || doc.Version != 1 || doc.Cipher != Cipher || doc.Key is null)
                throw new InvalidDataException("Unbekanntes Schlüsseldateiformat oder Verschlüsselungsverfahren.");
            var value = Convert.FromBase64String(doc.Key);
            // If the decoded length is not 32, FromBytes throws InvalidDataException. The catch
            // below does not match that type, so the exception passes on unchanged. FromBytes
            // copies its input, so wiping value does not affect the returned key.
            try { return FromBytes(value); }
            finally { CryptographicOperations.ZeroMemory(value); }
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { throw new InvalidDataException("Keine gültige GDesk-Schlüsseldatei."); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private sealed record KeyDocument(string Format, int Version, string Cipher, string Key);
}
