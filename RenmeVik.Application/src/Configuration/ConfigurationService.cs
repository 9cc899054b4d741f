/*
 * Coordinates a company's chart of accounts and tax configuration through one service. Charts come
 * from a file, a saved library entry, the company's own accounts or an imported SKR03/SKR04
 * catalog, and each is wrapped in a ChartDocument and passed through Preview, which compares every
 * account with the company's existing accounts. Only a preview whose CanApply is true is handed to
 * store.ApplyChartAsync. Tax calculation compares a caller-supplied version with the latest stored
 * revision, and saving passes that version to the store. The optional library and SKR services
 * throw a DomainValidationException when they are used but were not supplied.
 */
using System.Globalization;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Application.Configuration;

/// <summary>
/// Carries a chart definition together with a hash string; the charts built in memory below pass an
/// empty string.
/// </summary>
public sealed record ChartDocument(ChartDefinition Definition, string Sha256);

/// <summary>
/// store and files are required, while library, skr03 and skr04 default to null, which turns off
/// the features that depend on them.
/// </summary>
public sealed class ConfigurationService(
    IConfigurationStore store,
    IConfigurationFiles files,
    IChartLibraryStore? library = null,
    ISkr03Files? skr03 = null,
    ISkr03Files? skr04 = null)
{
    public bool HasChartLibrary => library is not null;

    /// <summary>
    /// Every library operation goes through this accessor, so a missing library surfaces as a
    /// validation message rather than a NullReferenceException.
    /// </summary>
    private IChartLibraryStore Library =>
        library ?? throw new DomainValidationException("Die lokale Kontenrahmenverwaltung ist nicht verfügbar.");

    public Task<IReadOnlyList<SavedChart>> LoadLibraryAsync(CancellationToken ct = default) =>
        Library.LoadAsync(ct);

    /// <summary>
    /// Stores the preview's definition without checking CanApply; the preview rows themselves are
    /// not saved.
    /// </summary>
    public Task<SavedChart> SaveFrameworkAsync(ChartImportPreview preview, CancellationToken ct = default) =>
        Library.SaveAsync(preview.Document.Definition, ct);

    /// <summary>
    /// Validates the company first, then reads the saved chart and compares it with the company's
    /// current accounts.
    /// </summary>
    public async Task<ChartImportPreview> PreviewFrameworkAsync(Guid companyId, Guid id, CancellationToken ct = default)
    {
        Require(companyId);
        var document = (await Library.ReadAsync(id, ct)).Document;
        var current = await LoadAsync(companyId, ct);
        return Preview(document, current.Accounts);
    }

    /// <summary>
    /// Passes the saved chart's hash along with its id, so the library store receives the content
    /// the caller saw.
    /// </summary>
    public Task DeleteFrameworkAsync(SavedChart chart, CancellationToken ct = default) =>
        Library.DeleteAsync(chart.Id, chart.Document.Sha256, ct);

    /// <summary>
    /// Needs no company: reads the saved chart and writes only its definition to the given path.
    /// </summary>
    public async Task ExportFrameworkAsync(Guid id, string path, CancellationToken ct = default)
    {
        var chart = await Library.ReadAsync(id, ct);
        await files.ExportChartAsync(path, chart.Document.Definition, ct);
    }

    /// <summary>
    /// Most company-based reads go through here, so an empty company id is rejected before the
    /// store is touched.
    /// </summary>
    public Task<ConfigurationCatalog> LoadAsync(Guid companyId, CancellationToken ct = default)
    {
        Require(companyId);
        return store.LoadAsync(companyId, ct);
    }

    public async Task<ChartImportPreview> PreviewFileAsync(Guid companyId, string path, CancellationToken ct = default)
    {
        Require(companyId);
        var document = await files.ReadChartAsync(path, ct);
        var current = await store.LoadAsync(companyId, ct);
        return Preview(document, current.Accounts);
    }

    /// <summary>
    /// Builds a chart from the company's own accounts, inactive ones included, so the preview
    /// compares those accounts with themselves; the company id is validated inside LoadAsync.
    /// </summary>
    public async Task<ChartImportPreview> PreviewOwnAsync(
        Guid companyId,
        string name,
        string edition,
        string source,
        string usageNote,
        CancellationToken ct = default)
    {
        var current = await LoadAsync(companyId, ct);
        var definition = new ChartDefinition(
            name,
            edition,
            source,
            usageNote,
            current.Accounts.Select(a => new ChartAccount(a.Number, a.Name, a.Type)));
        return Preview(new ChartDocument(definition, ""), current.Accounts);
    }

    /// <summary>
    /// The preview's document is applied as given and is not recomputed, so its rows reflect the
    /// accounts at the time Preview ran.
    /// </summary>
    public Task ApplyChartAsync(Guid companyId, ChartImportPreview preview, CancellationToken ct = default)
    {
        Require(companyId);
        if (!preview.CanApply)
            throw new DomainValidationException("Der Kontenplan enthält Konflikte oder keine Konten.");
        return store.ApplyChartAsync(companyId, preview.Document, ct);
    }

    /// <summary>
    /// Classifies each chart account by number. For example, with an existing inactive 1200 "Bank",
    /// a chart row 1200 "Bank" of the same type becomes Existing with the "bleibt inaktiv" note,
    /// 1200 "Kasse" becomes Conflict, and an unknown 1400 becomes New.
    /// </summary>
    public static ChartImportPreview Preview(ChartDocument document, IReadOnlyList<Account> existing)
    {
        // Numbers are matched ordinally. ToDictionary throws if two existing accounts share a
        // number.
        var lookup = existing.ToDictionary(x => x.Number, StringComparer.Ordinal);
        var rows = document.Definition.Accounts.Select(a =>
        {
            if (!lookup.TryGetValue(a.Number, out var current))
                return new ChartPreviewRow(a, ChartRowStatus.New, "Neues aktives Konto anlegen");
            // Name is compared case-sensitively and the type must be equal; any difference marks
            // the row as a conflict that is not taken over.
            if (current.Name != a.Name || current.Type != a.Type)
                return new ChartPreviewRow(
                    a,
                    ChartRowStatus.Conflict,
                    "Nummer vorhanden, Name oder Typ abweichend; keine Übernahme");
            return new ChartPreviewRow(
                a,
                ChartRowStatus.Existing,
                current.IsActive ? "Unverändert wiederverwenden" : "Unverändert wiederverwenden; bleibt inaktiv");
        }).ToArray();
        return new ChartImportPreview(document, rows);
    }

    public Task ExportChartAsync(
        string path,
        ChartDefinition chart,
        CancellationToken ct = default) =>
        files.ExportChartAsync(path, chart, ct);

    /// <summary>
    /// Rejects only negative versions here; whether expectedVersion matches the stored one is left
    /// to the store.
    /// </summary>
    public Task SaveTaxAsync(
        Guid companyId,
        int expectedVersion,
        TaxConfiguration configuration,
        CancellationToken ct = default)
    {
        Require(companyId);
        if (expectedVersion < 0)
            throw new DomainValidationException("Ungültiger Bearbeitungsstand.");
        return store.SaveTaxAsync(companyId, expectedVersion, configuration, ct);
    }

    /// <summary>
    /// Refuses to calculate when the caller's version differs from the latest revision. For
    /// example, a caller that loaded version 3 after another save produced 4 gets the "Bitte neu
    /// laden" error.
    /// </summary>
    public async Task<TaxPreview> CalculateAsync(
        Guid companyId,
        Guid accountId,
        DateOnly date,
        decimal amount,
        AmountBasis basis,
        int expectedVersion,
        CancellationToken ct = default)
    {
        var catalog = await LoadAsync(companyId, ct);
        // The last element of TaxRevisions is treated as the current revision.
        var revision = catalog.TaxRevisions.LastOrDefault()
            ?? throw new DomainValidationException("Für diesen Mandanten fehlt eine gespeicherte Steuerkonfiguration.");
        if (revision.Version != expectedVersion)
            throw new DomainValidationException("Die Steuerkonfiguration wurde inzwischen geändert. Bitte neu laden.");
        return revision.Configuration.Calculate(companyId, accountId, date, amount, basis, catalog.Accounts);
    }

    /// <summary>
    /// Guid.Empty stands for "no company selected".
    /// </summary>
    private static void Require(Guid id)
    {
        if (id == Guid.Empty)
            throw new DomainValidationException("Bitte einen Mandanten auswählen.");
    }

    /// <summary>
    /// Framework names are matched exactly. An unknown name throws, while a known name whose
    /// service was not supplied yields null.
    /// </summary>
    private ISkr03Files? StandardFiles(string framework) => framework switch
    {
        "SKR03" => skr03,
        "SKR04" => skr04,
        _ => throw new DomainValidationException("Nicht unterstützter Kontenrahmen.")
    };

    /// <summary>
    /// Throws for an unsupported framework instead of returning false.
    /// </summary>
    public bool HasStandardImport(string framework) => StandardFiles(framework) is not null;
    public string? StandardOriginalPath(string framework) => StandardFiles(framework)?.OriginalPath;
    /// <summary>
    /// Returns a completed null task when the framework has no import service.
    /// </summary>
    public Task<Skr03Catalog?> LoadStandardAsync(string framework, CancellationToken ct = default) =>
        StandardFiles(framework)?.LoadAsync(ct) ?? Task.FromResult<Skr03Catalog?>(null);
    public Task<Skr03Catalog> ImportStandardAsync(string framework, string path, CancellationToken ct = default) =>
        (StandardFiles(framework) ?? throw new DomainValidationException(framework + "-Import nicht verfügbar."))
        .ImportAsync(path, ct);
    /// <summary>
    /// These members mirror the Standard ones but are fixed to the skr03 service.
    /// </summary>
    public bool HasSkr03Import => skr03 is not null;
    public string? Skr03OriginalPath => skr03?.OriginalPath;
    public Task<Skr03Catalog?> LoadSkr03Async(CancellationToken ct = default) =>
        skr03?.LoadAsync(ct) ?? Task.FromResult<Skr03Catalog?>(null);
    public Task<Skr03Catalog> ImportSkr03Async(string path, CancellationToken ct = default) =>
        (skr03 ?? throw new DomainValidationException("SKR03-Import nicht verfügbar.")).ImportAsync(path, ct);

    /// <summary>
    /// Reloads the stored catalog for source.Framework and requires hash, year and framework to
    /// match the caller's copy, so selections made against an older import are rejected. The
    /// company is validated only afterwards, in LoadAsync.
    /// </summary>
    public async Task<ChartImportPreview> PreviewSkr03Async(
        Guid companyId,
        Skr03Catalog source,
        IReadOnlyList<Skr03Selection> selected,
        CancellationToken ct = default)
    {
        var current = await LoadStandardAsync(source.Framework, ct)
            ?? throw new DomainValidationException("Bitte zuerst die Original-PDF importieren.");
        if (current.Sha256 != source.Sha256 || current.Year != source.Year || current.Framework != source.Framework)
            throw new DomainValidationException("Der Originalrahmen wurde geändert. Bitte neu laden.");
        var definition = CreateSkr03Chart(current, selected);
        var document = new ChartDocument(definition, "");
        var catalog = await LoadAsync(companyId, ct);
        return Preview(document, catalog.Accounts);
    }

    public static ChartDefinition CreateSkr03Chart(
        Skr03Catalog source,
        IReadOnlyList<Skr03Selection> selected)
    {
        // Each supported framework maps to a reference number that is written into the chart's
        // Source text.
        var reference = source.Framework switch
        {
            "SKR03" => "11174",
            "SKR04" => "11175",
            _ => throw new DomainValidationException("Nicht unterstützter Kontenrahmen.")
        };
        if (selected.Count == 0)
            throw new DomainValidationException($"Mindestens ein {source.Framework}-Konto auswählen und dessen Kontotyp prüfen.");
        // Throws if the catalog lists a number twice.
        var lookup = source.Accounts.ToDictionary(x => x.Number, StringComparer.Ordinal);
        // Select is lazy, so the checks below run when the accounts are enumerated, not at this
        // line.
        var accounts = selected.Select(choice =>
        {
            // Unknown numbers and reserved catalog entries cannot be selected.
            if (!lookup.TryGetValue(choice.Number, out var account) || account.Reserved)
                throw new DomainValidationException($"Reservierte oder unbekannte {source.Framework}-Konten können nicht übernommen werden.");
            // Rejects a missing type and also integer values cast to the enum that name no member.
            if (choice.Type is not { } type || !Enum.IsDefined(type))
                throw new DomainValidationException(
                    $"Kontotyp für {account.Number} ausdrücklich auswählen. DATEV-Funktionen werden nicht automatisch übertragen.");
            // When the catalog name is empty, the user's OwnName is used, or an empty string if
            // none was given.
            return new ChartAccount(account.Number, account.Name.Length == 0 ? choice.OwnName ?? "" : account.Name, type);
        });
        // The edition is the catalog year formatted with the invariant culture, and Source records
        // framework, reference and hash so the chart can be traced to its catalog.
        return new ChartDefinition(
            source.Framework + " – eigene Kontenauswahl",
            source.Year.ToString(CultureInfo.InvariantCulture),
            $"DATEV {source.Framework}, Art.-Nr. {reference}, Original-PDF {source.Year}, SHA-256 {source.Sha256}",
            "Lokale Kontenauswahl aus eigener Original-PDF; Kontotypen vom Benutzer festgelegt; keine DATEV-Steuerautomatik.",
            accounts);
    }
}
