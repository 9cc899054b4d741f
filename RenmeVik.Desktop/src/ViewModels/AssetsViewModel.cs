/*
 * Drives a fixed-asset screen. It loads an asset catalog and per-asset projections for a reference
 * date through AssetService and mirrors the selected asset into editable text fields. From there
 * it registers new assets, asks the service for a depreciation or retirement proposal, hands a
 * revalidated proposal to an injected transfer callback, and records matches, undos and voids as
 * versioned changes. The `filling` flag lets code set fields without marking them dirty.
 * `formDirty`, `actionDirty` and a pending proposal together form HasChanges, which guards
 * anything that would discard input. A company must be set and a load must finish before most
 * commands can run, and every saved change ends with a full reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RenmeVik.Application.Assets;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;

namespace RenmeVik.Desktop.ViewModels;

public sealed class AssetsViewModel : ObservableObject
{
    private readonly AssetService service;
    private readonly IAssetDialogs? dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Receives each unit of work together with a status text. Every service call except the export
    /// confirmation and file dialog goes through it, so validation exceptions thrown inside the
    /// lambdas surface there.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// External gate consulted by Enabled and by the SelectedAsset setter before a user-driven
    /// selection change is accepted.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// Receives the freshly re-proposed proposal. Only a true result clears the pending proposal
    /// and the action dirty flag.
    /// </summary>
    private readonly Func<AssetProposal, Task<bool>> transfer;
    private CompanyInfo? company;
    /// <summary>
    /// Catalog from the last load. Its Revision is sent with every register and change call, and a
    /// new proposal's revision is compared against it.
    /// </summary>
    private AssetCatalog? data;
    private AssetProjection? selected;
    /// <summary>
    /// Pending proposal. It stays until Invalidate runs, and while it is non-null it counts as an
    /// unsaved change.
    /// </summary>
    private AssetProposal? proposal;
    /// <summary>
    /// True while fields are written by code. Setters then skip dirty marking, proposal
    /// invalidation and dependent-list rebuilding.
    /// </summary>
    private bool filling;
    /// <summary>
    /// formDirty tracks edits to the asset definition. actionDirty tracks edits to the operation
    /// inputs used for proposals and changes.
    /// </summary>
    private bool formDirty;
    private bool actionDirty;
    private bool reviewed;
    private bool retirementMode;
    private string number = "", name = "", location = "", serial = "", acquired = "", inUse = "";
    /// <summary>
    /// The default residual uses a decimal comma because Money parses with the German culture.
    /// </summary>
    private string cost = "", residual = "0,00", life = "", review = "", operationDate = "", operationNote = "";
    /// <summary>
    /// The reference date defaults to 31 December of the current year in the yyyy-MM-dd form that
    /// Date expects.
    /// </summary>
    private string asOf = $"{DateTime.Today.Year}-12-31", info = "", proposalText = "";
    private AssetAccountChoice? assetAccount, expenseAccount, contra;
    private AssetJournalChoice? sourceJournal, matchJournal;
    private AssetSourceLine? sourceLine;
    private DocumentInfo? document;
    /// <summary>
    /// Null means no month policy was chosen. It is passed unchanged to ProposeAsync.
    /// </summary>
    private bool? includeMonth;
    private AssetHistory? history;

    public AssetsViewModel(
        AssetService service,
        IAssetDialogs? dialogs,
        IUserInteraction interaction,
        Func<Func<Task>, string, Task> run,
        Func<bool> ready,
        Func<AssetProposal, Task<bool>> transfer)
    {
        Items = [];
        Months = [];
        History = [];
        AssetAccounts = [];
        ExpenseAccounts = [];
        SourceJournals = [];
        SourceLines = [];
        MatchingJournals = [];
        Documents = [];
        // Fixed choices behind IncludeMonth: true includes the retirement month in the schedule,
        // false excludes it.
        MonthPolicies = new[]
        {
            new AssetMonthChoice(true, "Abgangsmonat im Rechenplan einschließen"),
            new AssetMonthChoice(false, "Abgangsmonat im Rechenplan ausschließen"),
        };
        this.service = service;
        this.dialogs = dialogs;
        this.interaction = interaction;
        this.run = run;
        this.ready = ready;
        this.transfer = transfer;
        // If the user declines to discard changes, nothing is loaded and a completed task is
        // returned.
        LoadCommand = new(() => ConfirmDiscard() ? run(LoadAsync, "Anlagen und Rechenpläne geladen.") : Task.CompletedTask, Enabled);
        // Clearing the selection makes FillSelection reset every field to its default. This also
        // enables Register, which requires no selection.
        NewCommand = new(() => { if (ConfirmDiscard()) { selected = null; Changed(nameof(SelectedAsset)); FillSelection(); } return Task.CompletedTask; }, Enabled);
        RegisterCommand = new(() => run(async () =>
        {
            // Missing accounts or journal become Guid.Empty and a missing line becomes -1. A
            // non-numeric life becomes 0. Malformed dates or amounts throw
            // DomainValidationException inside run.
            var d = new AssetDraft(Number, new AssetProfile(Name, Location, Serial), Date(Acquired), Date(InUse), Money(Cost), Money(Residual),
                int.TryParse(LifeMonths, out var m) ? m : 0, AssetAccount?.Id ?? Guid.Empty, ExpenseAccount?.Id ?? Guid.Empty,
                SourceJournal?.Id ?? Guid.Empty, SourceLine?.Position ?? -1, Document?.Id, Reviewed, ReviewNote);
            // The service returns the new asset's id, and the reload then selects that asset.
            var id = await Task.Run(() => service.RegisterAsync(company!.Id, data!.Revision, d));
            formDirty = actionDirty = false;
            await ReloadAsync(id);
        }, "Anlage mit unveränderlicher finanzieller Basis erfasst."),
            () => Enabled() && data != null && selected == null && formDirty);
        // Only the profile is passed, so ChangeAsync dates this change with the acquisition date.
        MetadataCommand = new(() => ChangeAsync(AssetAction.Metadata, new AssetProfile(Name, Location, Serial)),
            () => Enabled() && selected != null && formDirty);
        ProposeCommand = new(() => run(async () =>
        {
            // Runs first so that a failed proposal call leaves no stale proposal or matching list
            // behind.
            Invalidate();
            var p = await Task.Run(() => service.ProposeAsync(company!.Id, selected!.Asset.Id, Date(OperationDate), RetirementMode, IncludeMonth, ContraAccount?.Id));
            proposal = p;
            // A proposal computed against a different catalog revision than the one on screen is
            // dropped, and the user must reload.
            if (proposal.Revision != data!.Revision) { Invalidate(); throw new DomainValidationException("Anlagenstand wurde geändert. Neu laden."); }
            foreach (var id in proposal.MatchingJournalIds)
            {
                // Single throws if the service reports a matching journal that is not in the
                // loaded catalog.
                var j = data!.Journals.Single(x => x.Id == id);
                MatchingJournals.Add(new AssetJournalChoice(id, $"{j.Date:yyyy-MM-dd} · {j.Number}"));
            }
            // Commands are refreshed here because Transfer and Match depend on the new proposal.
            ProposalText = $"{(proposal.Retirement ? "Abgang / Restwert" : "Nächster AfA-Monat")} · {proposal.Date:yyyy-MM-dd} · {proposal.Amount:0.00} EUR\nSoll {Label(proposal.DebitAccountId)} / Haben {Label(proposal.CreditAccountId)}\nOffene Buchungsperiode: {proposal.PeriodOpen} · {proposal.MatchingJournalIds.Count} passende bereits gebuchte Journale.\nEin Vorschlag ist keine Buchung. Vorhandenes Journal zuordnen oder Entwurf übernehmen und regulär buchen; anschließend hier zuordnen."; RefreshCommands();
        }, "Anlagenvorschlag geprüft; keine Buchung erzeugt."), () => Enabled() && selected != null && !formDirty);
        TransferCommand = new(() => run(async () =>
        {
            var p = proposal!;
            // The proposal is recomputed from its own stored inputs rather than the current
            // fields. For a retirement, the stored debit account is passed back as the contra
            // account.
            var fresh = await Task.Run(() => service.ProposeAsync(p.CompanyId, p.AssetId, p.Date, p.Retirement, p.IncludeRetirementMonth, p.Retirement ? p.DebitAccountId : (Guid?)null));
            // Rejects the transfer if the revision, asset version or amount changed, the period
            // closed, or a matching journal appeared since the proposal was shown.
            if (fresh.Revision != p.Revision || fresh.AssetVersion != p.AssetVersion || fresh.Amount != p.Amount || !fresh.PeriodOpen || fresh.MatchingJournalIds.Count > 0)
                throw new DomainValidationException("Vorschlag ist überholt, Periode gesperrt oder passende Buchung vorhanden. Erneut prüfen.");
            // A false result keeps the proposal and dirty state so the user can retry.
            if (await transfer(fresh)) { Invalidate(); actionDirty = false; }
        }, "Anlagenvorschlag als ungebuchten Entwurf übernommen."),
            () => Enabled() && proposal is { Amount: > 0, PeriodOpen: true, MatchingJournalIds.Count: 0 } && !formDirty);
        // Matching needs a chosen journal, except for a zero-amount retirement, which has nothing
        // to post and can be recorded without one.
        MatchCommand = new(() => ChangeAsync(proposal!.Retirement ? AssetAction.Retired : AssetAction.Depreciation), () => Enabled() && proposal != null && !formDirty && (proposal.Amount == 0 && proposal.Retirement || matchJournal != null));
        // Only Depreciation or Retired history entries can be undone. A retirement maps to
        // UndoRetirement, anything else to UndoDepreciation, and the entry is passed as the change
        // to reverse.
        UndoCommand = new(() => ChangeAsync(history!.Change.Action == AssetAction.Retired ? AssetAction.UndoRetirement : AssetAction.UndoDepreciation, reverse: history.Change), () => Enabled() && selected != null && !formDirty && history?.Change.Action is AssetAction.Depreciation or AssetAction.Retired);
        // Void needs no proposal because ChangeAsync reads the proposal only for Depreciation and
        // Retired.
        VoidCommand = new(() => ChangeAsync(AssetAction.Voided), () => Enabled() && selected != null && !formDirty);
        ExportCommand = new(async () =>
        {
            // If the confirmation is declined or the save dialog returns no path, nothing is
            // exported.
            if (!interaction.Confirm("Der Anlagen-Prüfnachweis wird als unverschlüsselte Textdatei unter einem neuen lokalen Dateinamen gespeichert. Exportieren?")) return;
            var path = dialogs!.SaveReport();
            if (path != null) await run(() => Task.Run(() => service.ExportAsync(company!.Id, selected!.Asset.Id, Date(AsOf), path)), "Lokalen Anlagen-Prüfnachweis exportiert.");
        }, () => Enabled() && selected != null && dialogs != null && !formDirty && !actionDirty && proposal == null);
    }

    private bool Enabled() => ready() && service != null && company != null;
    /// <summary>
    /// The format is strict, so a single-digit month or day, or any other pattern, fails with a
    /// validation message.
    /// </summary>
    private static DateOnly Date(string text) => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new DomainValidationException("Datum als yyyy-MM-dd eingeben.");
    /// <summary>
    /// Uses German number format without thousands grouping: "1234,50" parses to 1234.50, while
    /// "1.234,50" is rejected.
    /// </summary>
    private static decimal Money(string text) => decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.GetCultureInfo("de-DE"), out var value) ? value : throw new DomainValidationException("Betrag mit Dezimalkomma ohne Tausendertrennzeichen eingeben.");

    /// <summary>
    /// Shows the account number when it is known, "keine Nullbuchung" for an empty id, and
    /// otherwise the raw Guid text.
    /// </summary>
    private string Label(Guid id) => data?.Accounts.FirstOrDefault(x => x.Id == id)?.Number ?? (id == Guid.Empty ? "keine Nullbuchung" : id.ToString());

    public UiCommand LoadCommand { get; }
    public UiCommand NewCommand { get; }
    public UiCommand RegisterCommand { get; }
    public UiCommand MetadataCommand { get; }
    public UiCommand ProposeCommand { get; }
    public UiCommand TransferCommand { get; }
    public UiCommand MatchCommand { get; }
    public UiCommand UndoCommand { get; }
    public UiCommand VoidCommand { get; }
    public UiCommand ExportCommand { get; }
    public ObservableCollection<AssetProjection> Items { get; }
    public ObservableCollection<AssetMonth> Months { get; }
    public ObservableCollection<AssetHistory> History { get; }
    public ObservableCollection<AssetAccountChoice> AssetAccounts { get; }
    public ObservableCollection<AssetAccountChoice> ExpenseAccounts { get; }
    public ObservableCollection<AssetJournalChoice> SourceJournals { get; }
    public ObservableCollection<AssetSourceLine> SourceLines { get; }
    public ObservableCollection<AssetJournalChoice> MatchingJournals { get; }
    public ObservableCollection<DocumentInfo> Documents { get; }
    public IReadOnlyList<AssetMonthChoice> MonthPolicies { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant";
    public bool HasChanges => formDirty || actionDirty || proposal != null;
    public bool CanCreate => selected == null;
    public string Info { get => info; private set => Set(ref info, value); }
    public string ProposalText { get => proposalText; private set => Set(ref proposalText, value); }

    public AssetProjection? SelectedAsset
    {
        get => selected;
        set
        {
            // Comparison is by asset id, so a new projection object for the same asset is ignored.
            if (selected?.Asset.Id == value?.Asset.Id) return;
            // A refused user change re-announces the old selection so a bound control can revert
            // to it.
            if (!filling && (!ready() || !ConfirmDiscard())) { Changed(nameof(SelectedAsset)); return; }
            selected = value; Changed(nameof(SelectedAsset));
            // During filling the caller resets the fields itself.
            if (!filling) FillSelection();
        }
    }

    /// <summary>
    /// Any edit drops the proposal, because the proposal was computed from the previous inputs.
    /// </summary>
    private void FormChanged() { if (!filling) { formDirty = true; Invalidate(); } }
    private void ActionChanged() { if (!filling) { actionDirty = true; Invalidate(); } }
    public string Number { get => number; set { if (Set(ref number, value)) FormChanged(); } }
    public string Name { get => name; set { if (Set(ref name, value)) FormChanged(); } }
    public string Location { get => location; set { if (Set(ref location, value)) FormChanged(); } }
    public string Serial { get => serial; set { if (Set(ref serial, value)) FormChanged(); } }
    public string Acquired { get => acquired; set { if (Set(ref acquired, value)) FormChanged(); } }
    public string InUse { get => inUse; set { if (Set(ref inUse, value)) FormChanged(); } }
    public string Cost { get => cost; set { if (Set(ref cost, value)) FormChanged(); } }
    public string Residual { get => residual; set { if (Set(ref residual, value)) FormChanged(); } }
    public string LifeMonths { get => life; set { if (Set(ref life, value)) FormChanged(); } }
    public string ReviewNote { get => review; set { if (Set(ref review, value)) FormChanged(); } }
    public bool Reviewed { get => reviewed; set { if (Set(ref reviewed, value)) FormChanged(); } }
    public AssetAccountChoice? AssetAccount { get => assetAccount; set { if (Set(ref assetAccount, value)) FormChanged(); } }
    public AssetAccountChoice? ExpenseAccount { get => expenseAccount; set { if (Set(ref expenseAccount, value)) FormChanged(); } }
    /// <summary>
    /// Picking a source journal rebuilds its line list from the catalog and clears the chosen line.
    /// Lines are shown one-based, so position 0 appears as "Position 1".
    /// </summary>
    public AssetJournalChoice? SourceJournal { get => sourceJournal; set { if (Set(ref sourceJournal, value) && !filling) { SourceLines.Clear(); sourceLine = null; Changed(nameof(SourceLine)); if (value is not null && data is not null) foreach (var l in data.Journals.Single(x => x.Id == value.Id).Lines) SourceLines.Add(new AssetSourceLine(l.Position, l.AccountId, $"Position {l.Position + 1} · {Label(l.AccountId)} · Soll {l.Debit:0.00}", l.Debit)); FormChanged(); } } }
    /// <summary>
    /// Choosing a line preselects the matching asset account and copies its debit into Cost as
    /// German text. If the line's account is not an active asset account, AssetAccount becomes
    /// null.
    /// </summary>
    public AssetSourceLine? SourceLine { get => sourceLine; set { if (Set(ref sourceLine, value) && !filling) { if (value is not null) { AssetAccount = AssetAccounts.SingleOrDefault(x => x.Id == value.AccountId); Cost = value.Debit.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")); } FormChanged(); } } }
    public DocumentInfo? Document { get => document; set { if (Set(ref document, value)) FormChanged(); } }
    public string AsOf
    {
        get => asOf;
        set
        {
            // While changes are pending, a new reference date is refused and the old value is
            // re-announced.
            if (!filling && HasChanges) { Changed(nameof(AsOf)); return; }
            if (Set(ref asOf, value) && !filling)
            {
                // The projections belong to the old date, so the lists and selection are cleared
                // until the user reloads.
                Items.Clear(); Months.Clear();
                selected = null; FillSelection(); Changed(nameof(SelectedAsset));
                Info = "Stichtag geändert. Anlagen neu laden.";
            }
        }
    }
    public string OperationDate { get => operationDate; set { if (Set(ref operationDate, value)) ActionChanged(); } }
    /// <summary>
    /// Unlike the other operation fields, the note marks the action dirty but keeps the current
    /// proposal.
    /// </summary>
    public string OperationNote { get => operationNote; set { if (Set(ref operationNote, value) && !filling) { actionDirty = true; RefreshCommands(); } } }
    public bool RetirementMode { get => retirementMode; set { if (Set(ref retirementMode, value)) ActionChanged(); } }
    public bool? IncludeMonth { get => includeMonth; set { if (Set(ref includeMonth, value)) ActionChanged(); } }
    public AssetAccountChoice? ContraAccount { get => contra; set { if (Set(ref contra, value)) ActionChanged(); } }
    /// <summary>
    /// Choosing a match journal or a history entry is not treated as unsaved input. It only
    /// re-evaluates the commands.
    /// </summary>
    public AssetJournalChoice? MatchJournal { get => matchJournal; set { Set(ref matchJournal, value); RefreshCommands(); } }
    public AssetHistory? SelectedHistory { get => history; set { Set(ref history, value); RefreshCommands(); } }

    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte Anlagen-/Bewegungseingaben oder Vorschlag verwerfen?");

    public void SetCompany(CompanyInfo? value)
    {
        // Selecting the same company again does nothing. A different company drops the catalog,
        // and the user must load again.
        if (company?.Id == value?.Id) return;
        company = value; data = null; Items.Clear(); AssetAccounts.Clear(); ExpenseAccounts.Clear(); SourceJournals.Clear(); Documents.Clear();
        selected = null; FillSelection(); Info = "";
        Changed(nameof(SelectedAsset)); Changed(nameof(CompanyName)); RefreshCommands();
    }
    /// <summary>
    /// Skips loading while there are unsaved changes, so they are not overwritten.
    /// </summary>
    public Task EnsureLoadedAsync() => HasChanges ? Task.CompletedTask : LoadAsync();
    /// <summary>
    /// Reloads while keeping the currently selected asset's id.
    /// </summary>
    public Task LoadAsync() => ReloadAsync(selected?.Asset.Id);

    private async Task ReloadAsync(Guid? id)
    {
        // Parsed before anything is cleared, so a bad reference date throws and leaves the screen
        // unchanged.
        var date = Date(AsOf);
        data = null;
        // Lists are cleared under filling, and FillSelection then resets the fields to their
        // defaults.
        filling = true;
        Items.Clear();
        AssetAccounts.Clear();
        ExpenseAccounts.Clear();
        SourceJournals.Clear();
        Documents.Clear();
        selected = null;
        filling = false;
        FillSelection();
        Changed(nameof(SelectedAsset));
        Info = "";
        // Without a service or company, the view stays empty after clearing.
        if (service == null || company == null) return;
        var view = await Task.Run(() => service.LoadViewAsync(company.Id, date));
        data = view.Catalog;
        filling = true;
        // Only active accounts are offered, split into asset and expense lists. Other account
        // types are skipped.
        foreach (var a in data.Accounts.Where(x => x.IsActive))
        {
            var c = new AssetAccountChoice(a.Id, a.Number + " · " + a.Name);
            if (a.Type == AccountType.Asset) AssetAccounts.Add(c);
            if (a.Type == AccountType.Expense) ExpenseAccounts.Add(c);
        }
        // Reversed journals and reversal journals are excluded as acquisition sources.
        foreach (var j in data.Journals.Where(x => !x.Reversed && x.ReversesId == null)) SourceJournals.Add(new AssetJournalChoice(j.Id, $"{j.Date:yyyy-MM-dd} · {j.Number}"));
        foreach (var d in data.Documents) Documents.Add(d);
        foreach (var item in view.Projections) Items.Add(item);
        // Reselects by id. The result is null when the id is null or the asset is no longer
        // present.
        selected = Items.SingleOrDefault(x => x.Asset.Id == id);
        filling = false;
        Changed(nameof(SelectedAsset));
        FillSelection();
        Info = $"{Items.Count} Anlagen · aktueller Erfassungs-/Zuordnungsstand am {date:yyyy-MM-dd}. Geplante AfA im Jahr bis Stichtag {view.YearPlan:0.00} EUR · zugeordnet {view.YearAssigned:0.00} EUR. Keine automatische Abstimmung aller Hauptbuchbewegungen.";
        RefreshCommands();
    }

    private void FillSelection()
    {
        // Backing fields are written directly under filling, and all bound properties are
        // announced together below.
        filling = true;
        // Invalidate clears the proposal along with the fields.
        Invalidate();
        Months.Clear();
        History.Clear();
        SourceLines.Clear();
        sourceLine = null;
        sourceJournal = null;
        document = null;
        assetAccount = expenseAccount = contra = null;
        history = null;
        number = name = location = serial = cost = life = review = operationNote = "";
        residual = "0,00";
        // New entries default all three dates to today.
        acquired = inUse = operationDate = DateTime.Today.ToString("yyyy-MM-dd");
        retirementMode = reviewed = false;
        includeMonth = null;
        var a = selected;
        if (a != null && data != null)
        {
            var d = a.Asset;
            number = d.Number;
            name = a.Profile.Name;
            location = a.Profile.Location;
            serial = a.Profile.Serial;
            acquired = d.Acquired.ToString("yyyy-MM-dd");
            inUse = d.InUse.ToString("yyyy-MM-dd");
            cost = d.Cost.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
            residual = d.Residual.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
            life = d.LifeMonths.ToString();
            review = d.ReviewNote;
            reviewed = d.Reviewed;
            // The acquisition journal is restored only if it is still offered, meaning it has not
            // been reversed. Its lines are then rebuilt so the stored position can be reselected.
            sourceJournal = SourceJournals.SingleOrDefault(x => x.Id == d.AcquisitionJournalId);
            if (sourceJournal != null) foreach (var l in data.Journals.Single(x => x.Id == d.AcquisitionJournalId).Lines) SourceLines.Add(new AssetSourceLine(l.Position, l.AccountId, $"Position {l.Position + 1} · {Label(l.AccountId)} · Soll {l.Debit:0.00}", l.Debit));
            sourceLine = SourceLines.SingleOrDefault(x => x.Position == d.SourcePosition);
            document = Documents.SingleOrDefault(x => x.Id == d.DocumentId);
            assetAccount = AssetAccounts.SingleOrDefault(x => x.Id == d.AssetAccountId);
            expenseAccount = ExpenseAccounts.SingleOrDefault(x => x.Id == d.ExpenseAccountId);
            foreach (var m in a.Months) Months.Add(m);
            // Single throws if the catalog has no asset row for the selected projection.
            foreach (var h in data.Assets.Single(x => x.Definition.Id == d.Id).History) History.Add(h);
            // Suggests the first month with a positive, still unmatched amount. If every planned
            // month is matched, it falls back to the in-use date.
            operationDate = a.Months.FirstOrDefault(x => x.Amount > 0 && !x.MatchedJournalId.HasValue)?.Date.ToString("yyyy-MM-dd") ?? d.InUse.ToString("yyyy-MM-dd");
        }
        filling = false;
        // Cleared after filling so the restored values count as saved.
        formDirty = actionDirty = false;
        foreach (var n in new[] { nameof(Number), nameof(Name), nameof(Location), nameof(Serial), nameof(Acquired), nameof(InUse), nameof(Cost), nameof(Residual), nameof(LifeMonths), nameof(ReviewNote), nameof(Reviewed), nameof(AssetAccount), nameof(ExpenseAccount), nameof(SourceJournal), nameof(SourceLine), nameof(Document), nameof(OperationDate), nameof(OperationNote), nameof(RetirementMode), nameof(IncludeMonth), nameof(ContraAccount), nameof(SelectedHistory), nameof(CanCreate) }) Changed(n);
        RefreshCommands();
    }

    private void Invalidate()
    {
        proposal = null;
        matchJournal = null;
        MatchingJournals.Clear();
        ProposalText = "";
        Changed(nameof(MatchJournal));
        RefreshCommands();
    }

    private Task ChangeAsync(AssetAction action, AssetProfile? profile = null, AssetChange? reverse = null) => run(async () =>
    {
        // The catalog row supplies the current version that the new change is numbered after.
        var row = data!.Assets.Single(x => x.Definition.Id == selected!.Asset.Id);
        var p = proposal!;
        // A reversal reuses the reversed change's date, a metadata change uses the acquisition
        // date, and all other actions use the typed operation date.
        var d = reverse?.Date ?? (action == AssetAction.Metadata ? row.Definition.Acquired : Date(OperationDate));
        // Amount and matched journal are filled only for Depreciation and Retired. The month flag
        // is set only for Retired, and the debit account only for a retirement with a positive
        // amount.
        var v = new AssetChange(Guid.NewGuid(), row.Definition.Id, row.Version + 1, action, d,
            action is AssetAction.Depreciation or AssetAction.Retired ? p.Amount : 0,
            action is AssetAction.Depreciation or AssetAction.Retired ? MatchJournal?.Id : null,
            reverse?.Id, profile, action == AssetAction.Retired ? p.IncludeRetirementMonth : null,
            action == AssetAction.Retired && p.Amount > 0 ? p.DebitAccountId : null, OperationNote);
        // The loaded revision is sent along with the change.
        await Task.Run(() => service.ChangeAsync(company!.Id, data!.Revision, v));
        formDirty = actionDirty = false;
        await ReloadAsync(row.Definition.Id);
    }, "Anlagenereignis nachvollziehbar gespeichert.");

    /// <summary>
    /// Re-evaluates each command's condition after state changes.
    /// </summary>
    public void RefreshCommands() { foreach (var c in new[] { LoadCommand, NewCommand, RegisterCommand, MetadataCommand, ProposeCommand, TransferCommand, MatchCommand, UndoCommand, VoidCommand, ExportCommand }) c?.Refresh(); }
}
