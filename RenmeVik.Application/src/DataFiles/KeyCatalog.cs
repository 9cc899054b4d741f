/*
 * Holds the key catalog's entry and listing records, plus a service that forwards catalog
 * operations to an injected ILedgerKeyCatalog. Before an import, adoption or rename, the service
 * trims and checks the display name through Name, so a bad name throws before the catalog is
 * called. Listing, verifying and forgetting pass through unchanged.
 */
using System.Linq;

namespace RenmeVik.Application.DataFiles;

/// <summary>Eintrag im gesicherten Schlüsselkatalog.</summary>
public sealed record LedgerKeyEntry(
    string LedgerPath, string DisplayName, string Fingerprint,
    DateTimeOffset VerifiedUtc, bool FileExists);

/// <summary>
/// Besides the entries, a listing reports counts of legacy and damaged entries, and the damaged
/// count defaults to zero.
/// </summary>
public sealed record LedgerKeyListing(
    System.Collections.Generic.IReadOnlyList<LedgerKeyEntry> Entries,
    int LegacyEntries, int DamagedEntries = 0);

public sealed class KeyCatalogService
{
    private ILedgerKeyCatalog _catalog;

    public KeyCatalogService(ILedgerKeyCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>Der Anzeigename hat 1 bis 100 Zeichen ohne Steuerzeichen.</summary>
    public static string Name(string value)
    {
        var name = value.Trim();
        // The check runs on the trimmed text, so a value of only spaces has length 0 and throws.
        if (name.Length is < 1 or > 100 || name.Any(char.IsControl))
            throw new ArgumentException("Anzeigename mit 1 bis 100 Zeichen ohne Steuerzeichen erforderlich.");
        return name;
    }

    public Task<LedgerKeyListing> ListAsync(CancellationToken ct = default) =>
        _catalog.ListAsync(ct);

    public Task ImportAsync(string path, string key, string name, CancellationToken ct = default) =>
        _catalog.ImportAsync(path, key, Name(name), ct);

    public Task AdoptAsync(string path, string name, CancellationToken ct = default) =>
        _catalog.AdoptAsync(path, Name(name), ct);

    public Task VerifyAsync(string path, CancellationToken ct = default) =>
        _catalog.VerifyAsync(path, ct);

    public Task RenameAsync(string path, string name, CancellationToken ct = default) =>
        _catalog.RenameAsync(path, Name(name), ct);

    public Task ForgetAsync(string path, CancellationToken ct = default) =>
        _catalog.ForgetAsync(path, ct);
}
