/*
 * Drives the chart-of-accounts and tax-configuration screen for one selected company, between the
 * UI and ConfigurationService. Chart work goes preview first, then confirm and apply: a preview
 * comes from the own metadata, an import file, a saved library framework or rows picked from an
 * imported SKR03/SKR04 catalog. Tax periods, keys and account assignments are edited as a local
 * draft, saved as a new revision and then reloaded. Two dirty flags, a shared filling flag that
 * suppresses change tracking during bulk loads, and a selection revision counter keep the
 * previews, drafts and calculations consistent with what the user last changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Each command's enabled state is recomputed through RefreshCommands, which the Changed override
/// calls after every tracked property change.
/// </summary>
public sealed class ConfigurationViewModel : ObservableObject
{
    private readonly ConfigurationService service;
    private readonly IConfigurationDialogs dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Runs an async operation together with the status message given for it; every command that
    /// reaches the service goes through this delegate.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// Checked by Enabled on every command refresh, so it can turn the whole screen off without the
    /// view model holding the reason.
    /// </summary>
    private readonly Func<bool> ready;
    private readonly Func<Task> refreshAccounts;
    private CompanyInfo? company;
    private ConfigurationCatalog catalog = new([], [], []);
    private ChartImportPreview? preview;
    /// <summary>
    /// True while values are written in bulk from loaded data; Changed and the collection handlers
    /// then skip dirty marking and command refresh.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Set by metadata edits, SKR selection changes and new previews; cleared by ResetChart, or by
    /// a framework save whose definition matches the current metadata.
    /// </summary>
    private bool chartDirty;
    /// <summary>
    /// Set by any tax field edit or list change outside filling; cleared only by FillTax after a
    /// load or a save.
    /// </summary>
    private bool taxDirty;
    private string info = "";
    private string chartName = "Eigener Kontenplan";
    private string edition = "";
    private string source = "Eigene Erstellung";
    private string usage = "Eigene Kontendefinitionen";
    private string reviewNote = "Fachliche Prüfung ausstehend";
    private bool approved;
    /// <summary>
    /// Version of the loaded tax revision, or 0 when none exists; it is passed to save and
    /// calculation and gates CalculateCommand.
    /// </summary>
    private int version;
    private TaxPolicyPeriod? selectedPeriod;
    private TaxKey? selectedKey;
    private TaxAccountAssignment? selectedAssignment;
    private TaxRevision? selectedRevision;
    private ChartReceipt? selectedChart;
    private string from = "", until = "", evidence = "", keyCode = "", keyName = "", rate = "", keyFrom = "", keyUntil = "", keySource = "", mapCode = "", mapFrom = "", mapUntil = "";
    private TaxationMethod? method;
    private TaxCategory? category;
    private AccountChoice? taxAccount, baseAccount, calculationAccount;
    private string calculationDate = DateTime.Today.ToString("dd.MM.yyyy"), amount = "", calculation = "";
    private AmountBasis basis = AmountBasis.Net;
    private SavedChart? selectedFramework;

    public ConfigurationViewModel(ConfigurationService service, IConfigurationDialogs dialogs, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready, Func<Task> refreshAccounts)
    {
        this.service = service;
        this.dialogs = dialogs;
        this.interaction = interaction;
        this.run = run;
        this.ready = ready;
        this.refreshAccounts = refreshAccounts;
        // The discard prompt comes before run, so a declined prompt leaves all drafts and previews
        // untouched.
        LoadCommand = new UiCommand(() => ConfirmDiscard() ? run(LoadAsync, "Kontenplan und Steuergrundlagen geladen.") : Task.CompletedTask, Enabled);
        PreviewFileCommand = new UiCommand(PreviewFileAsync, () => Enabled() && dialogs is not null);
        // The preview is built from the four metadata fields as they are at the moment the command
        // starts.
        PreviewOwnCommand = new UiCommand(() => run(async () =>
        {
            var result = await Task.Run(() => service.PreviewOwnAsync(company!.Id, ChartName, Edition, Source, UsageNote));
            SetPreview(result);
        }, "Kontenplanvorschau erstellt."), Enabled);
        // The apply command is offered only while the current preview reports CanApply; any
        // metadata edit drops the preview and disables it again.
        ApplyChartCommand = new UiCommand(ApplyChartAsync, () => Enabled() && preview?.CanApply == true);
        ExportChartCommand = new UiCommand(ExportChartAsync, () => Enabled() && dialogs is not null);
        InitializeChartLibrary();
        InitializeSkr03();
        // Date throws for a bad From or Until before Add runs, so the form keeps its input when
        // validation fails.
        AddPeriodCommand = new UiCommand(() => LocalEdit(() => { Periods.Add(new(Date(From), Date(Until), Method ?? throw new DomainValidationException("Versteuerungsart auswählen."), Evidence)); From = Until = Evidence = ""; Method = null; }), Enabled);
        RemovePeriodCommand = new UiCommand(() => LocalEdit(() => { Periods.Remove(SelectedPeriod!); SelectedPeriod = null; }), () => Enabled() && SelectedPeriod is not null);
        // The rate must parse, be non-blank and lie between 0 and 100, and is stored in basis
        // points: a parsed 19 becomes 1900, 7.5 becomes 750.
        AddKeyCommand = new UiCommand(() => LocalEdit(() => { if (!BookingLineViewModel.TryMoney(Rate, out var parsed) || Rate.Trim().Length == 0 || parsed < 0 || parsed > 100) throw new DomainValidationException("Steuersatz als Prozent mit maximal zwei Nachkommastellen (0–100) eingeben."); Keys.Add(new(KeyCode, KeyName, Category ?? throw new DomainValidationException("Steuerart auswählen."), (int)(parsed * 100m), TaxAccount?.Account.Id, Date(KeyFrom), Date(KeyUntil), KeySource)); KeyCode = KeyName = Rate = KeyFrom = KeyUntil = KeySource = ""; Category = null; TaxAccount = null; }), Enabled);
        RemoveKeyCommand = new UiCommand(() => LocalEdit(() => { Keys.Remove(SelectedKey!); SelectedKey = null; }), () => Enabled() && SelectedKey is not null);
        AddAssignmentCommand = new UiCommand(() => LocalEdit(() => { Assignments.Add(new(BaseAccount?.Account.Id ?? Guid.Empty, MapCode, Date(MapFrom), Date(MapUntil))); MapCode = MapFrom = MapUntil = ""; BaseAccount = null; }), Enabled);
        RemoveAssignmentCommand = new UiCommand(() => LocalEdit(() => { Assignments.Remove(SelectedAssignment!); SelectedAssignment = null; }), () => Enabled() && SelectedAssignment is not null);
        // All three entry forms are cleared together, including the selected method, category and
        // both accounts.
        ClearFormsCommand = new UiCommand(() => LocalEdit(() => { From = Until = Evidence = KeyCode = KeyName = Rate = KeyFrom = KeyUntil = KeySource = MapCode = MapFrom = MapUntil = ""; Method = null; Category = null; TaxAccount = BaseAccount = null; }), () => Enabled() && HasTaxFormInput);
        // Saving is offered only once every entry form is empty, so a half-typed period, key or
        // assignment has to be added or cleared first.
        SaveTaxCommand = new UiCommand(SaveTaxAsync, () => Enabled() && taxDirty && !HasTaxFormInput);
        // The calculation works against the saved revision, so it needs a saved version (version >
        // 0), no unsaved draft, an account and a non-blank amount.
        CalculateCommand = new UiCommand(CalculateAsync,
            () => Enabled() && version > 0 && !taxDirty && CalculationAccount is not null && Amount.Trim().Length > 0);
        // Adding or removing items in the three tax lists outside filling marks the tax draft
        // dirty and drops any shown calculation result.
        foreach (var c in new System.Collections.Specialized.INotifyCollectionChanged[] { Periods, Keys, Assignments }) c.CollectionChanged += (_, _) => { if (!filling) { taxDirty = true; InvalidateCalculation(); Changed(nameof(HasChanges)); RefreshCommands(); } };
    }

    /// <summary>
    /// Common enable condition: a service, a selected company and the ready callback must all be
    /// present.
    /// </summary>
    private bool Enabled()
    {
        return service is not null && company is not null && ready();
    }

    public UiCommand LoadCommand { get; }
    public UiCommand PreviewFileCommand { get; }
    public UiCommand PreviewOwnCommand { get; }
    public UiCommand ApplyChartCommand { get; }
    public UiCommand ExportChartCommand { get; }
    public UiCommand AddPeriodCommand { get; }
    public UiCommand RemovePeriodCommand { get; }
    public UiCommand AddKeyCommand { get; }
    public UiCommand RemoveKeyCommand { get; }
    public UiCommand AddAssignmentCommand { get; }
    public UiCommand RemoveAssignmentCommand { get; }
    public UiCommand ClearFormsCommand { get; }
    public UiCommand SaveTaxCommand { get; }
    public UiCommand CalculateCommand { get; }
    public ObservableCollection<AccountChoice> Accounts { get; } = [];
    public ObservableCollection<ChartReceipt> ChartHistory { get; } = [];
    public ObservableCollection<ChartPreviewRow> PreviewRows { get; } = [];
    public ObservableCollection<TaxPolicyPeriod> Periods { get; } = [];
    public ObservableCollection<TaxKey> Keys { get; } = [];
    public ObservableCollection<TaxAccountAssignment> Assignments { get; } = [];
    public ObservableCollection<TaxRevision> Revisions { get; } = [];
    public IReadOnlyList<MethodChoice> Methods { get; } = [new(TaxationMethod.Agreed, "Soll – vereinbarte Entgelte"), new(TaxationMethod.Received, "Ist – vereinnahmte Entgelte")];
    public IReadOnlyList<CategoryChoice> Categories { get; } = [new(TaxCategory.OutputVat, "Umsatzsteuer"), new(TaxCategory.InputVat, "Vorsteuer"), new(TaxCategory.Exempt, "Steuerfrei"), new(TaxCategory.OutsideScope, "Nicht steuerbar")];
    public IReadOnlyList<BasisChoice> Bases { get; } = [new(AmountBasis.Net, "Nettoeingabe"), new(AmountBasis.Gross, "Bruttoeingabe")];
    public string CompanyName { get { return company?.Name ?? "Kein Mandant ausgewählt"; } }
    public bool HasChanges { get { return chartDirty || taxDirty; } }
    /// <summary>
    /// Counts as input when any of the twelve text fields is non-empty or any method, category or
    /// account selection is set.
    /// </summary>
    public bool HasTaxFormInput { get { return new[] { From, Until, Evidence, KeyCode, KeyName, Rate, KeyFrom, KeyUntil, KeySource, MapCode, MapFrom, MapUntil }.Any(x => x.Length > 0) || Method is not null || Category is not null || TaxAccount is not null || BaseAccount is not null; } }

    public string Info { get => info; private set => Set(ref info, value); }
    public string ChartName
    {
        get => chartName;
        set => Set(ref chartName, value);
    }
    public string Edition
    {
        get => edition;
        set => Set(ref edition, value);
    }
    public string Source
    {
        get => source;
        set => Set(ref source, value);
    }
    public string UsageNote
    {
        get => usage;
        set => Set(ref usage, value);
    }
    public string PreviewSummary
    {
        get
        {
            // The counts come from the preview row statuses; an empty SHA-256 marks a preview
            // built from own metadata and not from a file.
            return preview is null
                ? "Noch keine Vorschau erstellt."
                : $"{preview.Document.Definition.Name} · {preview.Document.Definition.Edition}\nQuelle: {preview.Document.Definition.Source}\nNutzung: {preview.Document.Definition.UsageNote}\nNeu: {preview.Rows.Count(x => x.Status == ChartRowStatus.New)}, identisch: {preview.Rows.Count(x => x.Status == ChartRowStatus.Existing)}, Konflikte: {preview.Rows.Count(x => x.Status == ChartRowStatus.Conflict)}\nSHA-256 Quelldatei: {(preview.Document.Sha256.Length == 0 ? "eigener Plan; Hash bei Übernahme" : preview.Document.Sha256)}";
        }
    }

    public string ReviewNote
    {
        get => reviewNote;
        set => Set(ref reviewNote, value);
    }
    
    public ChartReceipt? SelectedChart { get => selectedChart; set { if (Set(ref selectedChart, value)) Changed(nameof(ChartDetails)); } }
    public string ChartDetails
    {
        get
        {
            var c = SelectedChart;
            return c is null
                ? "Planstand wählen, um die vollständigen Metadaten zu lesen."
                : $"{c.Name} · {c.Edition}\nQuelle: {c.Source}\nNutzung: {c.UsageNote}\n{c.AccountCount} Konten · {c.Timestamp:dd.MM.yyyy HH:mm:ss} UTC · {c.Actor}\nSHA-256: {c.Sha256}";
        }
    }

    public bool Approved
    {
        get => approved;
        set => Set(ref approved, value);
    }
    /// <summary>
    /// A dirty draft shows "ungespeicherter Entwurf" even when the loaded revision is approved,
    /// because taxDirty is checked before approved.
    /// </summary>
    public string VersionStatus { get { return version == 0 ? "Noch keine gespeicherte Steuerkonfiguration." : $"Geladene Version {version} · {(taxDirty ? "ungespeicherter Entwurf" : approved ? "vom Benutzer freigegeben" : "Entwurf, nicht freigegeben")}"; } }
    public string From
    {
        get => from;
        set => Set(ref from, value);
    }
    public string Until
    {
        get => until;
        set => Set(ref until, value);
    }
    public string Evidence
    {
        get => evidence;
        set => Set(ref evidence, value);
    }
    public TaxationMethod? Method
    {
        get => method;
        set => Set(ref method, value);
    }
    public string KeyCode
    {
        get => keyCode;
        set => Set(ref keyCode, value);
    }
    public string KeyName
    {
        get => keyName;
        set => Set(ref keyName, value);
    }
    public string Rate
    {
        get => rate;
        set => Set(ref rate, value);
    }
    public TaxCategory? Category
    {
        get => category;
        set => Set(ref category, value);
    }
    public AccountChoice? TaxAccount
    {
        get => taxAccount;
        set => Set(ref taxAccount, value);
    }
    public string KeyFrom
    {
        get => keyFrom;
        set => Set(ref keyFrom, value);
    }
    public string KeyUntil
    {
        get => keyUntil;
        set => Set(ref keyUntil, value);
    }
    public string KeySource
    {
        get => keySource;
        set => Set(ref keySource, value);
    }
    public AccountChoice? BaseAccount
    {
        get => baseAccount;
        set => Set(ref baseAccount, value);
    }
    public string MapCode
    {
        get => mapCode;
        set => Set(ref mapCode, value);
    }
    public string MapFrom
    {
        get => mapFrom;
        set => Set(ref mapFrom, value);
    }
    public string MapUntil
    {
        get => mapUntil;
        set => Set(ref mapUntil, value);
    }
    public TaxPolicyPeriod? SelectedPeriod
    {
        get => selectedPeriod;
        set => Set(ref selectedPeriod, value);
    }
    public TaxKey? SelectedKey
    {
        get => selectedKey;
        set => Set(ref selectedKey, value);
    }
    public TaxAccountAssignment? SelectedAssignment
    {
        get => selectedAssignment;
        set => Set(ref selectedAssignment, value);
    }
    public TaxRevision? SelectedRevision { get => selectedRevision; set { if (Set(ref selectedRevision, value)) Changed(nameof(RevisionDetails)); } }
    
    public string RevisionDetails
    {
        get
        {
            var r = SelectedRevision;
            return r is null
                ? "Version wählen, um den gespeicherten Stand zu lesen."
                : $"Version {r.Version} · {r.Timestamp:dd.MM.yyyy HH:mm:ss} UTC · {r.Actor}\nFreigabe: {(r.Configuration.Approved ? "vom Benutzer erteilt" : "Entwurf")} · {r.Configuration.ReviewNote}\n{string.Join("\n", r.Configuration.Periods.Select(x => $"{x.From:dd.MM.yyyy}–{x.Until:dd.MM.yyyy}: {Methods.First(m => m.Value == x.Method).Label} · {x.Evidence}"))}\n{string.Join("\n", r.Configuration.Keys.Select(x => $"{x.Code}: {x.Name}, {Categories.First(c => c.Value == x.Category).Label}, {x.RateBasisPoints / 100m:N2} %, {x.From:dd.MM.yyyy}–{x.Until:dd.MM.yyyy}, Quelle: {x.Source}, Steuerkonto: {AccountLabel(x.TaxAccountId)}"))}\n{string.Join("\n", r.Configuration.Assignments.Select(x => $"{AccountLabel(x.AccountId)} → {x.Code}, {x.From:dd.MM.yyyy}–{x.Until:dd.MM.yyyy}"))}";
        }
    }

    private string AccountLabel(Guid? id)
    {
        // Falls back to the raw Guid when the account is not in Accounts, and to "keines" when the
        // id is null.
        return Accounts.FirstOrDefault(a => a.Account.Id == id)?.Label ?? id?.ToString() ?? "keines";
    }

    public AccountChoice? CalculationAccount
    {
        get => calculationAccount;
        set => Set(ref calculationAccount, value);
    }
    public string CalculationDate
    {
        get => calculationDate;
        set => Set(ref calculationDate, value);
    }
    public string Amount
    {
        get => amount;
        set => Set(ref amount, value);
    }
    public AmountBasis Basis
    {
        get => basis;
        set => Set(ref basis, value);
    }
    public string Calculation { get => calculation; private set => Set(ref calculation, value); }
    /// <summary>
    /// Raises the notification first, then classifies the property. The LoadCommand null check
    /// skips the rest while the constructor has not yet assigned the commands.
    /// </summary>
    protected override void Changed(string name = "")
    {
        base.Changed(name);
        if (filling || LoadCommand is null) return;
        // Editing chart metadata makes any existing preview stale, so the preview and its rows are
        // discarded.
        if (name is nameof(ChartName) or nameof(Edition) or nameof(Source) or nameof(UsageNote)) { chartDirty = true; preview = null; PreviewRows.Clear(); base.Changed(nameof(PreviewSummary)); }
        // Edits to the entry form fields also mark the tax draft dirty, not only edits to the
        // saved lists, review note and approval.
        if (name is nameof(ReviewNote) or nameof(Approved) or nameof(From) or nameof(Until) or nameof(Evidence) or nameof(Method) or nameof(KeyCode) or nameof(KeyName) or nameof(Rate) or nameof(Category) or nameof(TaxAccount) or nameof(KeyFrom) or nameof(KeyUntil) or nameof(KeySource) or nameof(BaseAccount) or nameof(MapCode) or nameof(MapFrom) or nameof(MapUntil)) { taxDirty = true; InvalidateCalculation(); }
        // Changing a calculation input only hides the old result; it does not touch the draft.
        if (name is nameof(CalculationAccount) or nameof(CalculationDate) or nameof(Amount) or nameof(Basis)) InvalidateCalculation();
        base.Changed(nameof(HasChanges));
        base.Changed(nameof(VersionStatus));
        RefreshCommands();
    }

    private void InvalidateCalculation() { calculation = ""; base.Changed(nameof(Calculation)); }
    public void RefreshCommands()
    {
        // The library and SKR commands are refreshed separately because they are created in their
        // own initializers.
        foreach (var c in new[] { LoadCommand, PreviewFileCommand, PreviewOwnCommand, ApplyChartCommand, ExportChartCommand, AddPeriodCommand, RemovePeriodCommand, AddKeyCommand, RemoveKeyCommand, AddAssignmentCommand, RemoveAssignmentCommand, ClearFormsCommand, SaveTaxCommand, CalculateCommand }) c.Refresh();
        RefreshLibraryCommands();
        RefreshSkr03Commands();
    }

    public bool ConfirmDiscard()
    {
        return !HasChanges || interaction.Confirm("Ungespeicherte Kontenplan-/Steuereingaben verwerfen?");
    }

    /// <summary>
    /// Selecting the company that is already selected (including null to null) does nothing; any
    /// other change wipes all loaded and draft state without reloading.
    /// </summary>
    public void SetCompany(CompanyInfo? value)
    {
        if (company?.Id == value?.Id)
        {
            return;
        }

        company = value;
        catalog = new([], [], []);
        ResetChart();
        FillTax(null);
        Accounts.Clear();
        ChartHistory.Clear();
        SelectedChart = null;
        Revisions.Clear();
        Info = "";
        Changed(nameof(CompanyName));
    }

    /// <summary>
    /// Reloads only when nothing is unsaved, so switching back to the screen keeps an open draft.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (!HasChanges)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Order matters: the catalog is read first because FillTax picks the latest revision from it,
    /// and the library and SKR catalogs follow.
    /// </summary>
    public async Task LoadAsync()
    {
        if (company is null || service is null)
        {
            return;
        }

        try
        {
            await ReadCatalogAsync();
            ResetChart();
            FillTax(catalog.TaxRevisions.LastOrDefault());
            await ReadLibraryAsync();
            await ReadSkr03Async();
        }
        catch
        {
            catalog = new([], [], []);
            Accounts.Clear();
            ChartHistory.Clear();
            SelectedChart = null;
            Revisions.Clear();
            ResetChart();
            FillTax(null);
            throw;
        }
    }

    private async Task ReadCatalogAsync()
    {
        // The three account selections are remembered by Id before Accounts is rebuilt with new
        // AccountChoice objects, and are then chosen again by Id.
        catalog = await Task.Run(() => service!.LoadAsync(company!.Id));
        var selectedTax = TaxAccount?.Account.Id;
        var selectedBase = BaseAccount?.Account.Id;
        var selectedCalc = CalculationAccount?.Account.Id;
        // The reselection runs under filling, so restoring TaxAccount or BaseAccount does not mark
        // the tax draft dirty.
        filling = true;
        try
        {
            Accounts.Clear();
            foreach (var account in catalog.Accounts)
            {
                Accounts.Add(new(account));
            }

            TaxAccount = Accounts.FirstOrDefault(x => x.Account.Id == selectedTax);
            BaseAccount = Accounts.FirstOrDefault(x => x.Account.Id == selectedBase);
            CalculationAccount = Accounts.FirstOrDefault(x => x.Account.Id == selectedCalc);
            ChartHistory.Clear();
            // Charts and revisions are listed in reverse catalog order, with the last catalog
            // entry first and preselected.
            foreach (var receipt in catalog.Charts.Reverse())
            {
                ChartHistory.Add(receipt);
            }

            SelectedChart = ChartHistory.FirstOrDefault();
            Revisions.Clear();
            foreach (var revision in catalog.TaxRevisions.Reverse())
            {
                Revisions.Add(revision);
            }

            SelectedRevision = Revisions.FirstOrDefault();
        }
        finally
        {
            filling = false;
        }

        // Raised after filling is cleared because the SelectedRevision setter ran while
        // notifications were still suppressed for the dependent text.
        Changed(nameof(RevisionDetails));
        RefreshCommands();
    }

    /// <summary>
    /// Puts chart metadata back to its defaults, drops the preview and clears all SKR row
    /// selections, types and own names; chartDirty ends false.
    /// </summary>
    private void ResetChart()
    {
        filling = true;
        try
        {
            ChartName = "Eigener Kontenplan";
            Edition = "";
            Source = "Eigene Erstellung";
            UsageNote = "Eigene Kontendefinitionen";
            preview = null;
            PreviewRows.Clear();
            // Row edits may report back through Skr03SelectionChanged; filling keeps them from
            // marking the chart dirty again, while the selection revision still advances.
            foreach (var row in Skr03Rows)
            {
                row.Selected = false;
                row.Type = null;
                row.OwnName = "";
            }
            chartDirty = false;
        }
        finally
        {
            filling = false;
        }

        Changed(nameof(PreviewSummary));
        Changed(nameof(HasChanges));
        Changed(nameof(Skr03Status));
    }

    /// <summary>
    /// Loads a revision into the draft, or an empty version-0 draft for null, and resets every
    /// entry form, selection and calculation field.
    /// </summary>
    private void FillTax(TaxRevision? revision)
    {
        filling = true;
        try
        {
            // The version comes from the revision itself and is sent with the next save.
            version = revision?.Version ?? 0;
            var configuration = revision?.Configuration;
            Approved = configuration?.Approved ?? false;
            ReviewNote = configuration?.ReviewNote ?? "Fachliche Prüfung ausstehend";
            Periods.Clear();
            foreach (var period in configuration?.Periods ?? [])
            {
                Periods.Add(period);
            }

            Keys.Clear();
            foreach (var key in configuration?.Keys ?? [])
            {
                Keys.Add(key);
            }

            Assignments.Clear();
            foreach (var assignment in configuration?.Assignments ?? [])
            {
                Assignments.Add(assignment);
            }

            From = Until = Evidence = KeyCode = KeyName = Rate = KeyFrom = KeyUntil = KeySource = MapCode = MapFrom = MapUntil = "";
            Method = null;
            Category = null;
            TaxAccount = BaseAccount = null;
            SelectedPeriod = null;
            SelectedKey = null;
            SelectedAssignment = null;
            CalculationAccount = null;
            Amount = "";
            Calculation = "";
            taxDirty = false;
        }
        finally
        {
            filling = false;
        }

        Changed(nameof(VersionStatus));
        Changed(nameof(HasChanges));
    }

    /// <summary>
    /// A fresh preview counts as an unsaved chart change until it is applied, saved as a framework
    /// or reset.
    /// </summary>
    private void SetPreview(ChartImportPreview result)
    {
        preview = result;
        chartDirty = true;
        PreviewRows.Clear();
        foreach (var row in result.Rows)
        {
            PreviewRows.Add(row);
        }
        Changed(nameof(PreviewSummary));
    }

    /// <summary>
    /// The file dialog runs before run; a cancelled dialog returns null and nothing happens.
    /// </summary>
    private Task PreviewFileAsync()
    {
        string? path = dialogs.OpenChart();
        return path is null ? Task.CompletedTask : run(async () =>
        {
            // The old preview is dropped before the service call, so a failed check leaves no
            // earlier preview that could still be applied.
            preview = null;
            PreviewRows.Clear();
            Changed(nameof(PreviewSummary));
            var result = await Task.Run(() => service.PreviewFileAsync(company!.Id, path));
            SetPreview(result);
        }, "Importdatei geprüft; Vorschau bereit.");
    }

    private Task ExportChartAsync()
    {
        string? path = dialogs.SaveChart();
        return path is null ? Task.CompletedTask : run(async () =>
        {
            // The export goes through PreviewOwnAsync to build the definition from the current
            // metadata; only that definition is written to the file.
            var draft = await Task.Run(() => service.PreviewOwnAsync(company!.Id, ChartName, Edition, Source, UsageNote));
            await Task.Run(() => service.ExportChartAsync(path, draft.Document.Definition));
            Info = $"Eigenen Kontenplan unverschlüsselt exportiert: {path}";
        }, "Kontenplan exportiert.");
    }

    private Task ApplyChartAsync()
    {
        // The preview is captured before the confirmation prompt, so the applied snapshot is the
        // one the user confirmed.
        var selected = preview;
        return !interaction.Confirm("Den geprüften Kontenplan übernehmen? Neue Konten werden angelegt, identische Konten bleiben erhalten. Der Importstand wird dauerhaft protokolliert.")
            ? Task.CompletedTask
            : run(async () =>
            {
                Info = "";
                await Task.Run(() => service.ApplyChartAsync(company!.Id, selected!));
                Info = "Kontenplan atomar übernommen und protokolliert.";
                ResetChart();
                // The apply has already been stored at this point; a failed refresh adds a reload
                // hint to Info and passes the error on.
                try
                {
                    await ReadCatalogAsync();
                    await refreshAccounts();
                }
                catch
                {
                    Info += " Die Übernahme ist gespeichert, die Ansicht konnte aber nicht aktualisiert werden. Bitte neu laden.";
                    throw;
                }
            }, "Kontenplan übernommen.");
    }

    /// <summary>
    /// Wraps a synchronous list edit in run so validation exceptions from the action go through the
    /// same reporting; taxDirty is set only when the action finishes.
    /// </summary>
    private Task LocalEdit(Action action)
    {
        return run(() =>
        {
            Info = "";
            action();
            taxDirty = true;
            Changed(nameof(HasChanges));
            return Task.CompletedTask;
        }, "Steuerentwurf geändert; noch nicht gespeichert.");
    }

    private Task SaveTaxAsync()
    {
        return run(async () =>
        {
            Info = "";
            // The saved configuration is built from the current lists, approval and review note;
            // entry form fields are empty here because save requires that.
            var config = new TaxConfiguration(Approved, ReviewNote, Periods, Keys, Assignments);
            await Task.Run(() => service!.SaveTaxAsync(company!.Id, version, config));
            Info = "Neue Steuerkonfiguration unveränderlich gespeichert.";
            try
            {
                await ReadCatalogAsync();
                // After a save, the newest revision in the reloaded catalog becomes the draft,
                // which resets taxDirty and updates the version.
                FillTax(catalog.TaxRevisions.LastOrDefault());
            }
            catch
            {
                Info += " Die Änderung ist gespeichert, konnte aber nicht geladen werden. Bitte neu laden.";
                // When the reload fails, the draft falls back to an empty version 0, so
                // calculations stay disabled until the next successful load.
                FillTax(null);
                throw;
            }
        }, "Steuerkonfiguration gespeichert.");
    }

    private Task CalculateAsync()
    {
        return run(async () =>
        {
            Calculation = "";
            // Amount, date, account and basis are read into locals before the background call, so
            // edits made during the await do not affect this calculation.
            if (!BookingLineViewModel.TryMoney(Amount, out var value)) throw new DomainValidationException("Centgenauen Betrag mit Dezimalkomma eingeben.");
            var date = Date(CalculationDate);
            var accountId = CalculationAccount!.Account.Id;
            var inputBasis = Basis;
            var result = await Task.Run(() => service!.CalculateAsync(company!.Id, accountId, date, value, inputBasis, version));
            // The rate is shown from basis points: 1900 appears as 19.00 %.
            Calculation = $"Rechenvorschau · gespeicherte Version {version} · {result.Code}\nNetto {result.Net:N2} EUR · Steuer {result.Tax:N2} EUR · Brutto {result.Gross:N2} EUR\n{Categories.First(c => c.Value == result.Category).Label} · {result.RateBasisPoints / 100m:N2} % · Steuerkonto: {AccountLabel(result.TaxAccountId)}\nModell: {(result.Method == TaxationMethod.Agreed ? "Soll" : "Ist")} · kein Steuerentstehungszeitpunkt oder Meldungsbetrag ermittelt.\nEinzelbetragsrundung: kaufmännisch auf 2 Nachkommastellen, bei negativen Beträgen symmetrisch.";
        }, "Rechenvorschau erstellt; keine Buchung erzeugt.");
    }

    /// <summary>
    /// Only the exact dd.MM.yyyy form is accepted after trimming: "05.03.2024" parses, "5.3.2024"
    /// and "2024-03-05" throw. The default date 01.01.0001 is rejected as well.
    /// </summary>
    private static DateOnly Date(string value)
    {
        return DateOnly.TryParseExact(value.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date != default
            ? date
            : throw new DomainValidationException("Datum als TT.MM.JJJJ eingeben.");
    }

    // ---- Kontenrahmen-Bibliothek ----

    public ObservableCollection<SavedChart> Frameworks { get; } = [];

    public SavedChart? SelectedFramework
    {
        get => selectedFramework;
        set { if (Set(ref selectedFramework, value)) Changed(nameof(FrameworkDetails)); }
    }

    public string FrameworkDetails
    {
        get
        {
            var selected = SelectedFramework;
            return selected is null
                ? "Kontenrahmen auswählen. Für einen neuen Mandanten zunächst unter Mandanten & Perioden einen Mandanten anlegen und auswählen."
                : $"{selected.Label}\nQuelle: {selected.Document.Definition.Source}\nNutzung: {selected.Document.Definition.UsageNote}\nSHA-256: {selected.Document.Sha256}";
        }
    }

    public UiCommand PreviewFrameworkCommand { get; private set; } = null!;
    public UiCommand SaveFrameworkCommand { get; private set; } = null!;
    public UiCommand DeleteFrameworkCommand { get; private set; } = null!;
    public UiCommand ExportFrameworkCommand { get; private set; } = null!;

    /// <summary>
    /// Library commands also need the service to report a chart library; without one,
    /// ReadLibraryAsync leaves Frameworks empty.
    /// </summary>
    private bool LibraryEnabled() => Enabled() && service?.HasChartLibrary == true;

    private void InitializeChartLibrary()
    {
        PreviewFrameworkCommand = new UiCommand(
            () => run(async () =>
            {
                // The framework Id is read before the await, so a selection change during the
                // check does not switch frameworks.
                var id = SelectedFramework!.Id;
                preview = null;
                PreviewRows.Clear();
                Changed(nameof(PreviewSummary));
                var result = await Task.Run(() => service!.PreviewFrameworkAsync(company!.Id, id));
                SetPreview(result);
            }, "Kontenrahmen für den gewählten Mandanten geprüft."),
            () => LibraryEnabled() && SelectedFramework is not null);

        SaveFrameworkCommand = new UiCommand(
            () => run(async () =>
            {
                // The current preview is saved as a library framework; the reload then selects the
                // newly saved entry.
                var snapshot = preview!;
                var saved = await Task.Run(() => service!.SaveFrameworkAsync(snapshot));
                await ReadLibraryAsync(saved.Id);
                var definition = saved.Document.Definition;
                // chartDirty is cleared only when all four metadata fields equal the saved
                // definition; otherwise the edited metadata still counts as unsaved.
                if (ChartName == definition.Name && Edition == definition.Edition && Source == definition.Source && UsageNote == definition.UsageNote)
                    chartDirty = false;
                Changed(nameof(HasChanges));
                Info = "Kontenrahmen im lokalen Profil gespeichert. Auf neue Mandanten nach Auswahl und Prüfung übertragbar.";
            }, "Kontenrahmen gespeichert."),
            () => LibraryEnabled() && preview is not null);

        DeleteFrameworkCommand = new UiCommand(DeleteFrameworkAsync,
            () => LibraryEnabled() && SelectedFramework is { BuiltIn: false });

        ExportFrameworkCommand = new UiCommand(
            () =>
            {
                var selected = SelectedFramework!;
                var path = dialogs.SaveChart();
                return path is null ? Task.CompletedTask : run(async () =>
                {
                    await Task.Run(() => service!.ExportFrameworkAsync(selected.Id, path));
                    Info = $"Kontenrahmen als unverschlüsseltes JSON exportiert: {path}";
                }, "Kontenrahmen exportiert.");
            },
            () => LibraryEnabled() && SelectedFramework is not null && dialogs is not null);
    }

    private void RefreshLibraryCommands()
    {
        PreviewFrameworkCommand?.Refresh();
        SaveFrameworkCommand?.Refresh();
        DeleteFrameworkCommand?.Refresh();
        ExportFrameworkCommand?.Refresh();
    }

    /// <summary>
    /// Keeps the given Id, or else the current selection, and selects it again after reloading; if
    /// it is gone, the first framework is selected, or nothing when the list is empty.
    /// </summary>
    private async Task ReadLibraryAsync(Guid? selectId = null)
    {
        var keep = selectId ?? SelectedFramework?.Id;
        Frameworks.Clear();
        SelectedFramework = null;
        if (service?.HasChartLibrary != true) return;
        foreach (var f in await Task.Run(() => service!.LoadLibraryAsync()))
            Frameworks.Add(f);
        SelectedFramework = Frameworks.FirstOrDefault(x => x.Id == keep) ?? Frameworks.FirstOrDefault();
    }

    private Task DeleteFrameworkAsync()
    {
        var selected = SelectedFramework!;
        // The label is read from the selection captured before the prompt, and the same object is
        // passed to the delete.
        if (!interaction.Confirm("Kontenrahmen „" + selected.Label + "“ aus der lokalen Bibliothek entfernen? Bereits übernommene Mandantenkonten und deren Historie bleiben erhalten. Für eine spätere Wiederverwendung vorher JSON exportieren."))
            return Task.CompletedTask;
        return run(async () =>
        {
            await Task.Run(() => service!.DeleteFrameworkAsync(selected));
            await ReadLibraryAsync();
            Info = "Kontenrahmen aus der Bibliothek entfernt.";
        }, "Kontenrahmen entfernt.");
    }

    // ---------------- SKR03/SKR04 ----------------

    public IReadOnlyList<string> StandardCharts { get; } = ["SKR03", "SKR04"];
    private readonly Dictionary<string, Skr03Catalog> standardCatalogs = new(StringComparer.Ordinal);
    private string selectedStandardChart = "SKR03";
    /// <summary>
    /// Switching frameworks discards the chart draft, so it is refused for unknown names, when not
    /// ready, or when a dirty chart's discard is declined.
    /// </summary>
    public string SelectedStandardChart
    {
        get => selectedStandardChart;
        set
        {
            if (value == selectedStandardChart) return;
            if (!StandardCharts.Contains(value, StringComparer.Ordinal) || !ready() ||
                (chartDirty && !interaction.Confirm("Ungespeicherte Kontenauswahl, Kontenrahmennamen oder Vorschau vor dem Rahmenwechsel verwerfen? Steuerentwürfe bleiben erhalten.")))
            {
                // On refusal, the backing field keeps the old value and a change notification asks
                // the bound control to show it again.
                base.Changed(nameof(SelectedStandardChart));
                return;
            }
            ResetChart();
            Set(ref selectedStandardChart, value);
            Skr03Filter = "";
            // Uses the catalog already loaded for that framework; without an import, the rows
            // become empty and the status asks for the PDF.
            SetSkr03Catalog(standardCatalogs.GetValueOrDefault(value));
            Changed(nameof(StandardChartTitle));
            Changed(nameof(StandardChartHint));
        }
    }
    public string StandardChartTitle => "Vollständiger " + SelectedStandardChart + " 2026";
    public string StandardChartHint => (SelectedStandardChart == "SKR03" ? "Bank 1200, Kasse 1000" : "Bank 1800, Kasse 1600") + " · Original-PDF 2026. Bereits im Einstellungsprofil vorhandene Rahmen sind auswählbar. Die Originale bleiben dort erhalten. Download und PDF-Import sind vorerst ausgeblendet.";
    private int selectedConfigurationTab;
    public int SelectedConfigurationTab
    {
        get => selectedConfigurationTab;
        set => Set(ref selectedConfigurationTab, value);
    }
    /// <summary>
    /// Advanced on every catalog swap and every row selection change; a running SKR preview
    /// compares it to detect changes made during the service call.
    /// </summary>
    private long skr03SelectionRevision;
    public ObservableCollection<Skr03AccountRow> Skr03Rows { get; } = [];
    private Skr03Catalog? skr03Catalog;

    /// <summary>
    /// An empty filter returns every row; otherwise account numbers are matched ignoring case and
    /// names ignoring case in the current culture. Each read builds a new array.
    /// </summary>
    public IReadOnlyList<Skr03AccountRow> FilteredSkr03Rows =>
        Skr03Rows.Where(x => Skr03Filter.Length == 0 ||
            x.Account.Number.Contains(Skr03Filter, StringComparison.OrdinalIgnoreCase) ||
            x.Account.Name.Contains(Skr03Filter, StringComparison.CurrentCultureIgnoreCase)).ToArray();

    private string skr03Filter = "";
    public string Skr03Filter
    {
        get => skr03Filter;
        set { if (Set(ref skr03Filter, value)) Changed(nameof(FilteredSkr03Rows)); }
    }

    /// <summary>
    /// Counts all rows, rows marked Reserved, and rows currently selected in the loaded catalog.
    /// </summary>
    public string Skr03Status => skr03Catalog is null
        ? SelectedStandardChart + ": noch keine Original-PDF importiert. Unterstützt ist die unveränderte Originalfassung 2026."
        : $"{skr03Catalog.Framework} {skr03Catalog.Year} · {Skr03Rows.Count} Kontonummern einschließlich freier Bereiche · {Skr03Rows.Count(x => x.Account.Reserved)} R-Einträge gesperrt · {Skr03Rows.Count(x => x.Selected)} ausgewählt";

    public IReadOnlyList<AccountTypeChoice> FrameworkAccountTypes { get; } =
    [
        new(AccountType.Asset, "Aktivkonto"), new(AccountType.Liability, "Passivkonto"),
        new(AccountType.Equity, "Eigenkapital"), new(AccountType.Revenue, "Ertrag"), new(AccountType.Expense, "Aufwand")
    ];

    public UiCommand ImportSkr03Command { get; private set; } = null!;
    public UiCommand PreviewSkr03Command { get; private set; } = null!;
    public UiCommand Skr03SourceCommand { get; private set; } = null!;
    public UiCommand ClearSkr03SelectionCommand { get; private set; } = null!;
    public UiCommand OpenSkr03OriginalCommand { get; private set; } = null!;

    private void InitializeSkr03()
    {
        ImportSkr03Command = new UiCommand(() =>
        {
            // The discard prompt comes first, and the framework is captured before the dialog, so
            // the import goes to the framework that was selected when the command started.
            if (!ConfirmDiscard()) return Task.CompletedTask;
            var framework = SelectedStandardChart;
            string? path = dialogs.OpenStandardChart(framework);
            return path is null ? Task.CompletedTask : run(async () =>
            {
                var catalog = await Task.Run(() => service.ImportStandardAsync(framework, path));
                // The imported catalog replaces the cached one for that framework, and the chart
                // draft is reset before the new rows are shown.
                standardCatalogs[framework] = catalog;
                ResetChart();
                SetSkr03Catalog(catalog);
                Info = "Vollständige Original-PDF im lokalen Profil abgelegt. Konten auswählen und Kontotypen fachlich festlegen. Die Originaldatei am gewählten Ort bleibt erhalten.";
            }, $"{framework}-Originalrahmen lokal importiert.");
        }, () => Enabled() && service.HasStandardImport(SelectedStandardChart) && dialogs is not null);

        PreviewSkr03Command = new UiCommand(() => run(async () =>
        {
            // Selected rows are copied to Skr03Selection values, and the revision and catalog are
            // captured before the old preview is cleared.
            var selected = Skr03Rows.Where(x => x.Selected).Select(x => new Skr03Selection(x.Account.Number, x.Type, x.OwnName)).ToArray();
            var revision = skr03SelectionRevision;
            var source = skr03Catalog;
            var companyId = company!.Id;
            preview = null;
            PreviewRows.Clear();
            Changed(nameof(PreviewSummary));
            var result = await Task.Run(() => service.PreviewSkr03Async(companyId, source!, selected));
            // A row change during the check advances the revision, so the result is discarded and
            // the user is asked to check again.
            if (revision != skr03SelectionRevision) throw new DomainValidationException("Die Kontenauswahl wurde während der Prüfung geändert. Bitte erneut prüfen.");
            SetPreview(result);
            // Switches to the first tab, where the chart preview is shown.
            SelectedConfigurationTab = 0;
        }, "Kontenauswahl geprüft; Vorschau im Reiter Kontenplan."),
            () => Enabled() && skr03Catalog is not null && Skr03Rows.Any(x => x.Selected));

        Skr03SourceCommand = new UiCommand(() => { dialogs.ShowStandardChartSource(SelectedStandardChart); return Task.CompletedTask; },
            () => ready() && dialogs is not null);

        OpenSkr03OriginalCommand = new UiCommand(() => run(async () =>
        {
            var framework = SelectedStandardChart;
            var cached = await Task.Run(() => service.LoadStandardAsync(framework));
            // The cached catalog must still load; otherwise the command fails with a request to
            // import again, before any path is shown.
            if (cached is null) throw new DomainValidationException("Die importierte Original-PDF fehlt. Bitte erneut importieren.");
            dialogs.ShowSkr03Original(service.StandardOriginalPath(framework)!);
        }, "Importierte Original-PDF geöffnet."),
            () => Enabled() && skr03Catalog is not null && service.StandardOriginalPath(SelectedStandardChart) is not null && dialogs is not null);

        ClearSkr03SelectionCommand = new UiCommand(() =>
        {
            // Clearing all rows may report through Skr03SelectionChanged, which marks the chart
            // dirty and drops any preview.
            foreach (var row in Skr03Rows) { row.Selected = false; row.Type = null; row.OwnName = ""; }
            return Task.CompletedTask;
        }, () => Enabled() && Skr03Rows.Any(x => x.Selected || x.Type is not null || x.OwnName.Length > 0));
    }

    private void RefreshSkr03Commands()
    {
        ImportSkr03Command?.Refresh();
        PreviewSkr03Command?.Refresh();
        Skr03SourceCommand?.Refresh();
        ClearSkr03SelectionCommand?.Refresh();
        OpenSkr03OriginalCommand?.Refresh();
    }

    /// <summary>Lädt die lokal importierten Standardkontenrahmen.</summary>
    private async Task ReadSkr03Async()
    {
        // Loads each standard framework one after another; frameworks without an import are kept
        // in the cache as null entries.
        standardCatalogs.Clear();
        foreach (var framework in StandardCharts)
            standardCatalogs[framework] = await Task.Run(() => service.LoadStandardAsync(framework));
        SetSkr03Catalog(standardCatalogs.GetValueOrDefault(SelectedStandardChart));
    }

    /// <summary>
    /// Advancing the revision here also invalidates a running SKR preview when the catalog is
    /// replaced.
    /// </summary>
    private void SetSkr03Catalog(Skr03Catalog? catalog)
    {
        skr03SelectionRevision++;
        skr03Catalog = catalog;
        Skr03Rows.Clear();
        foreach (var account in catalog?.Accounts ?? [])
            Skr03Rows.Add(new Skr03AccountRow(account, Skr03SelectionChanged));
        Changed(nameof(FilteredSkr03Rows));
        Changed(nameof(Skr03Status));
    }

    /// <summary>Kontenauswahl verändert noch keine Buchung. Vorschau ist danach wieder notwendig.</summary>
    private void Skr03SelectionChanged()
    {
        // The revision advances even while filling, so a running preview is still rejected during
        // resets.
        skr03SelectionRevision++;
        if (filling) return;
        preview = null;
        PreviewRows.Clear();
        chartDirty = true;
        Changed(nameof(PreviewSummary));
        Changed(nameof(Skr03Status));
        Changed(nameof(HasChanges));
    }
}
