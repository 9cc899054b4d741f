/*
 * Loads a company's fixed-asset register from a store, works out depreciation projections for a
 * cut-off date, passes register, change and proposal calls through unchanged, and exports one
 * asset as a plain-text schedule through a file writer. LoadViewAsync and Render both run
 * AssetRules.Project on an asset's definition and change list, so the view and an export for the
 * same date use the same projection rule. Each call is scoped by a company id that goes straight
 * to the store.
 */
using System.Text;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;

namespace RenmeVik.Application.Assets;

public sealed class AssetService
{
    /// <summary>
    /// Backing store for catalog loads and for every register, change and proposal call; the
    /// service adds no checks of its own before delegating.
    /// </summary>
    private readonly IAssetStore store;
    /// <summary>
    /// Receives only the finished text that Render produces.
    /// </summary>
    private readonly IAssetFiles files;

    public AssetService(IAssetStore store,IAssetFiles files)
    {
        this.store=store;
        this.files=files;
    }

    public Task<AssetCatalog> LoadAsync(Guid company,CancellationToken ct=default)=>
        store.LoadAsync(company,ct);

    public async Task<AssetView> LoadViewAsync(Guid company,DateOnly asOf,
        CancellationToken ct=default)
    {
        var catalog=await LoadAsync(company,ct);
        // Projects every asset in the catalog for asOf, then the two totals sum YearPlan and
        // YearAssigned over all projections. An empty catalog gives an empty array and totals of
        // zero.
        var projections=catalog.Assets
            .Select(a=>AssetRules.Project(a.Definition,a.Changes,asOf)).ToArray();
        return new AssetView(catalog,projections,
            projections.Sum(x=>x.YearPlan),projections.Sum(x=>x.YearAssigned));
    }

    public Task<Guid> RegisterAsync(Guid company,long revision,AssetDraft draft,
        CancellationToken ct=default)=>
        store.RegisterAsync(company,revision,draft,ct);

    public Task ChangeAsync(Guid company,long revision,AssetChange change,
        CancellationToken ct=default)=>
        store.ChangeAsync(company,revision,change,ct);

    public Task<AssetProposal> ProposeAsync(Guid company,Guid asset,DateOnly date,
        bool retirement,bool? include,Guid? contra,CancellationToken ct=default)=>
        store.ProposeAsync(company,asset,date,retirement,include,contra,ct);

    public async Task ExportAsync(Guid company,Guid asset,DateOnly asOf,string path,
        CancellationToken ct=default)
    {
        var catalog=await LoadAsync(company,ct);
        // The search covers only the given company's catalog, so an asset id from another company
        // ends in the validation exception. SingleOrDefault throws InvalidOperationException
        // instead if the id occurs more than once.
        var registered=catalog.Assets.SingleOrDefault(x=>x.Definition.Id==asset)
            ?? throw new DomainValidationException("Anlage desselben Mandanten auswählen.");
        // Render runs as the argument is evaluated, before the write starts, so a failing account
        // lookup throws before any file is touched.
        await files.WriteNewAsync(path,Render(registered,asOf,catalog.Accounts),ct);
    }

    public static string Render(RegisteredAsset asset,DateOnly asOf,
        IReadOnlyList<Account> accounts)
    {
        var definition=asset.Definition;
        // Render projects again instead of taking a view, which lets it work statically on any
        // registered asset and account list.
        var projection=AssetRules.Project(definition,asset.Changes,asOf);
        var text=new StringBuilder(
            "LOKALES ANLAGEN-NEBENBUCH – RECHENPLAN / ZUORDNUNGSNACHWEIS\n");
        // Each account lookup uses Single, which throws if the asset or expense account id is
        // missing from accounts or appears twice. Amounts use the 0.00 format with the current
        // culture's separator, so 1234.5 prints as 1234,50 under a German culture. Null values,
        // such as an absent journal id, appear as empty text.
        text.AppendLine(
            $"{definition.Number} · {projection.Profile.Name}\n"+
            $"Mandant {definition.CompanyId} · Anlage {definition.Id}\n"+
            $"Stand v{asset.Version} · Stichtag {asOf:yyyy-MM-dd} · Status {projection.Status}\n"+
            $"Definition SHA-256: {asset.Sha256}\n"+
            $"Standort {projection.Profile.Location} · Inventar-/Serienmerkmal {projection.Profile.Serial}\n"+
            $"Anschaffung {definition.Acquired:yyyy-MM-dd} · Nutzungsbeginn {definition.InUse:yyyy-MM-dd}\n"+
            $"Kosten {definition.Cost:0.00} EUR · Restwert {definition.Residual:0.00} EUR · {definition.LifeMonths} Monate\n"+
            $"Regel {definition.Rules} · kumulative monatliche Cent-Rundung, AwayFromZero\n"+
            $"Prüfvermerk {definition.ReviewNote}\n"+
            $"Quelle {definition.AcquisitionJournalId}, Position ab 0: {definition.SourcePosition} · Beleg {definition.DocumentId}\n"+
            $"Anlagenkonto {accounts.Single(x=>x.Id==definition.AssetAccountId).Number}"+
            $" · AfA-Aufwand {accounts.Single(x=>x.Id==definition.ExpenseAccountId).Number}\n\n"+
            $"Geplante AfA bis Stichtag {projection.PlannedDepreciation:0.00} EUR\n"+
            $"Zugeordnete AfA bis Stichtag {projection.AssignedDepreciation:0.00} EUR\n"+
            $"Rechnerischer Planbuchwert {projection.PlannedBookValue:0.00} EUR\n"+
            $"Wert nach aktuellen Journalzuordnungen {projection.AssignedBookValue:0.00} EUR\n"+
            $"Jahr bis Stichtag: Plan {projection.YearPlan:0.00} EUR / zugeordnet {projection.YearAssigned:0.00} EUR\n");
        text.AppendLine("MONATSPLAN (gesamte Laufzeit, nach aktuellem Erfassungs-/Aufhebungsstand)");
        // Writes one line per projected month, in the order the projection lists them.
        foreach(var month in projection.Months)
            text.AppendLine($"{month.Date:yyyy-MM-dd} · AfA {month.Amount:0.00} EUR"+
                $" · kumuliert {month.Accumulated:0.00} EUR · Planwert {month.PlannedBookValue:0.00} EUR"+
                $" · Journal {month.MatchedJournalId}");
        text.AppendLine("\nEREIGNISHISTORIE");
        // Each history entry takes three lines: the change's fields, then the timestamp in
        // round-trip O format with the actor and hash, then the free-text note.
        foreach(var entry in asset.History)
        {
            var change=entry.Change;
            text.AppendLine($"v{change.Version} · {change.Action} · {change.Date:yyyy-MM-dd}"+
                $" · {change.Amount:0.00} EUR · Journal {change.JournalId}"+
                $" · Aufhebung zu {change.ReversesId}"+
                $" · Abgangsmonat eingeschlossen {change.IncludeRetirementMonth}\n"+
                $"{entry.TimestampUtc:O} · {entry.Actor} · SHA-256 {entry.Sha256}\n"+
                $"{change.Note}");
        }
        // The disclaimer is fixed text and is appended to every export, whatever the asset's
        // state.
        text.AppendLine("\nKeine steuerliche Abnahme. Geplante und zugeordnete Werte sind getrennt; "+
            "nicht zugeordnete manuelle Journalbewegungen sind nicht eingerechnet. "+
            "Kein Nachweis eines mit dem gesamten Hauptbuch abgestimmten Bilanzwerts. "+
            "Verkaufserlös/Steuern und Sonderabschreibungen gesondert beurteilen.");
        return text.ToString();
    }
}
