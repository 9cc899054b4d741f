/*
 * Stores ledger keys per user under Windows DPAPI in two formats. The first is managed entries
 * handled by ManagedLedgerKeys; the second is plain ".protected" files holding only the encrypted
 * key bytes. Lookups prefer a managed entry and fall back to the plain file, and saving writes the
 * plain format after checking any managed entry. Forget removes both formats.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RenmeVik.Infrastructure.DataFiles;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsKeyStore : ILocalKeyStore
{
    /// <summary>
    /// This entropy differs from the managed catalog's, and DPAPI needs the same entropy to
    /// decrypt, so each format decrypts only with its own value.
    /// </summary>
    private static readonly byte[] Entropy = "RenmeVik.KeyStore.v1"u8.ToArray();
    private readonly string directory;
    internal string DirectoryPath => directory;
    internal bool HasLegacy(string path) => File.Exists(KeyPath(path));
    public WindowsKeyStore(string? directory = null) =>
        this.directory = LocalFilePaths.Normalize(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeVik", "keys"));
    /// <summary>
    /// The ".protected" suffix differs from the managed ".entry.protected", so both files for one
    /// ledger can sit side by side in the directory.
    /// </summary>
    private string KeyPath(string path) =>
        Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LocalFilePaths.Normalize(path).ToUpperInvariant()))) + ".protected");
    public bool Contains(string ledgerPath) => File.Exists(ManagedLedgerKeys.PathFor(directory, ledgerPath)) || File.Exists(KeyPath(ledgerPath));
    public async Task<LedgerKey?> LoadAsync(string ledgerPath, CancellationToken ct = default)
    {
        // A managed entry takes precedence and is read with the full path and fingerprint checks.
        if (File.Exists(ManagedLedgerKeys.PathFor(directory, ledgerPath))) return (await ManagedLedgerKeys.ReadAsync(directory, ledgerPath, ct)).Key;
        var legacy = KeyPath(ledgerPath);
        if (!File.Exists(legacy)) return null;
        var size = new FileInfo(legacy).Length;
        if (size is < 32 or > 4096) throw new InvalidDataException("Der hinterlegte Schlüssel ist ungültig. Bitte die portable Schlüsseldatei auswählen.");
        var encrypted = await File.ReadAllBytesAsync(legacy, ct);
        // Unlike the managed reader, a CryptographicException from Unprotect propagates here
        // unchanged.
        var bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        try { return LedgerKey.FromBytes(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public async Task SaveAsync(string ledgerPath, LedgerKey key, CancellationToken ct = default)
    {
        // Saving is refused when a managed entry already holds a different key for this ledger;
        // the existing key is disposed either way.
        if (File.Exists(ManagedLedgerKeys.PathFor(directory, ledgerPath)))
        {
            var existing = await ManagedLedgerKeys.ReadAsync(directory, ledgerPath, ct);
            try { if (!ManagedLedgerKeys.SameKey(existing.Key, key)) throw new InvalidDataException("Für diese Datei ist ein anderer Schlüssel hinterlegt. Zuordnung zuerst unter Sicherheit prüfen."); }
            finally { existing.Key.Dispose(); }
        }
        Directory.CreateDirectory(directory);
        var bytes = key.CopyBytes();
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        var destination = KeyPath(ledgerPath);
        // Writing to a uniquely named staging file and then moving it replaces the destination in
        // one step, and the finally block removes leftovers.
        var staged = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try { await File.WriteAllBytesAsync(staged, encrypted, ct); File.Move(staged, destination, true); }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
    /// <summary>
    /// File.Delete raises no error for a missing file, so either format may be absent.
    /// </summary>
    public void Forget(string ledgerPath) { File.Delete(ManagedLedgerKeys.PathFor(directory, ledgerPath)); File.Delete(KeyPath(ledgerPath)); }
}
