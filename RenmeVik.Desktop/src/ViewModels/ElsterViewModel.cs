/*
 * Drives a desktop screen for preparing local ELSTER handovers for one company. It loads a
 * workspace of saved VAT report versions, profile versions and history records through
 * ElsterService. The user edits a manufacturer/prerequisite profile draft with an optional package
 * folder, builds an in-memory preview from a chosen VAT report, and can save, self-test, read or
 * export records. Editable properties mark drafts dirty and call Invalidate, which drops any
 * preview and shown record, while the filling flag suppresses this when code writes backing
 * fields. Async work goes through the injected run delegate, and RefreshCommands recomputes
 * command availability after state changes.
 */
using System.Collections.ObjectModel;
using RenmeVik.Application.Elster;
using RenmeVik.Application.Vat;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Elster;

namespace RenmeVik.Desktop.ViewModels;

public sealed class ElsterViewModel : ObservableObject
{
    private readonly ElsterService service;
    private readonly IElsterDialogs dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Receives each async action together with the message it is paired with; every
    /// service-calling command routes its work through it.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// External gate folded into Enabled, so every command is disabled while it returns false.
    /// </summary>
    private readonly Func<bool> ready;
    private CompanyInfo? company;
    private ElsterWorkspace? data;
    private ElsterPreview? preview;
    private EricPackageEvidence? package;
    private string manufacturer = "", profileNote = "", packageRoot = "", note = "", display = "", status = "";
    /// <summary>
    /// filling is true while Reset, Populate or ReloadPreservingAsync write backing fields, so
    /// setters skip dirty marking then; profileDirty covers the profile and package draft,
    /// noteDirty only Note.
    /// </summary>
    private bool filling, profileDirty, noteDirty, registered, terms;
    private VatReportInfo? vatReport;
    private ElsterRecordInfo? history;
    /// <summary>
    /// Id of the history record whose content is currently rendered; export needs it to equal the
    /// selected entry, so selecting another entry without reading it disables export.
    /// </summary>
    private Guid? displayedId;

    public ObservableCollection<VatReportInfo> VatReports { get; } = new();
    public ObservableCollection<ElsterRecordInfo> History { get; } = new();
    public ObservableCollection<ElsterField> Fields { get; } = new();
    public ObservableCollection<ElsterSelfTestCase> Cases { get; } = new();

    public ElsterViewModel(
        ElsterService service,
        IElsterDialogs dialogs,
        IUserInteraction interaction,
        Func<Func<Task>, string, Task> run,
        Func<bool> ready)
    {
        this.service = service;
        this.dialogs = dialogs;
        this.interaction = interaction;
        this.run = run;
        this.ready = ready;

        // If the user declines to discard unsaved drafts, nothing is reloaded.
        LoadCommand = new UiCommand(
            () => ConfirmDiscard() ? run(LoadAsync, "ELSTER-Vorbereitung geladen.") : Task.CompletedTask,
            Enabled);
        BrowsePackageCommand = new UiCommand(
            () =>
            {
                string? folder = dialogs.PackageFolder();
                if (folder is not null) PackageRoot = folder;
                return Task.CompletedTask;
            },
            () => Enabled() && dialogs is not null);
        // The old inventory is dropped and the view invalidated before awaiting, so if
        // InspectAsync throws no earlier inventory stays attached; profileDirty is set because the
        // new inventory only persists after saving the profile.
        InspectPackageCommand = new UiCommand(
            () => run(async () =>
            {
                package = null;
                profileDirty = true;
                Changed(nameof(PackageInfo));
                Invalidate();
                package = await Task.Run(() => service.InspectAsync(PackageRoot));
                profileDirty = true;
                Changed(nameof(PackageInfo));
                RefreshCommands();
            }, "Lokales Paketinventar erfasst; keine Bibliothek geladen oder amtliche Prüfung ausgeführt."),
            () => Enabled() && !string.IsNullOrWhiteSpace(PackageRoot));
        ClearPackageCommand = new UiCommand(() =>
        {
            PackageRoot = "";
            package = null;
            profileDirty = true;
            Changed(nameof(PackageInfo));
            Invalidate();
            return Task.CompletedTask;
        }, () => Enabled() && (package is not null || PackageRoot.Length > 0));
        SaveProfileCommand = new UiCommand(
            () => run(async () =>
            {
                // A folder that was typed but not inspected would save a profile without matching
                // package evidence, so saving is refused until it is inspected or cleared.
                if (PackageRoot.Length > 0 && package is null)
                    throw new DomainValidationException("Paketordner erst prüfen oder die Paketauswahl ausdrücklich leeren.");
                // After the save the workspace is reloaded, so the revision and profile list shown
                // come from the store rather than the draft.
                await Task.Run(() => service.SaveProfileAsync(company!.Id, data!.Revision, new ElsterProfileDraft(
                    ManufacturerId, RegistrationConfirmed, TermsReviewed, ProfileNote, package)));
                profileDirty = false;
                await ReloadPreservingAsync();
            }, "Hersteller-/Voraussetzungsstand lokal gespeichert."),
            () => Enabled() && data is not null && profileDirty);
        PreviewCommand = new UiCommand(
            () => run(async () =>
            {
                // Clears the earlier preview first, so a failure below leaves no stale fields or
                // text on screen.
                Invalidate();
                if (profileDirty)
                    throw new DomainValidationException("Voraussetzungsentwurf zuerst speichern.");
                VatReportInfo chosen = vatReport ??
                    throw new DomainValidationException("UStVA-Stand auswählen.");
                preview = await Task.Run(() => service.PreviewAsync(
                    company!.Id, chosen.Id, Note));
                foreach (ElsterField field in preview.Payload.Preparation.Fields)
                    Fields.Add(field);
                // Single requires exactly one field with code "83" in the preparation, otherwise
                // it throws. The preview is only held in memory and counted by HasChanges.
                Display = $"LOKALE ÜBERGABEVORSCHAU – KEIN ELSTER-XML\nUStVA-Stand {chosen.Version} · {chosen.Frequency} / {chosen.PeriodCode}\nKz83 {preview.Payload.Preparation.Fields.Single(x => x.Code=="83").Value} EUR\nNicht gespeichert. Amtliche ERiC-Prüfung nicht ausgeführt; keine Übermittlung.";
                RefreshCommands();
            }, "Lokale Kennzahlenübergabe geprüft; keine amtliche ERiC-Prüfung."),
            () => Enabled() && data is not null && vatReport is not null);
        SavePreparationCommand = new UiCommand(
            () => run(async () =>
            {
                // After saving, the preview is dropped, the workspace reloaded with the same VAT
                // report selected, and the new record selected and read so its stored form is what
                // is displayed.
                Guid id = await Task.Run(() => service.SavePreparationAsync(company!.Id, preview!));
                preview = null; noteDirty = false;
                await ReloadPreservingAsync(); await SelectSavedAsync(id);
            }, "Lokaler Übergabestand unveränderlich gespeichert."),
            () => Enabled() && preview is not null && !profileDirty);
        SelfTestCommand = new UiCommand(
            () => run(async () =>
            {
                // Same reload-and-select path as saving a preparation; Note is passed along, so
                // noteDirty is cleared afterwards.
                Guid id = await Task.Run(() => service.RunSelfTestAsync(
                    company!.Id, data!.Revision, Note));
                preview = null; noteDirty = false;
                await ReloadPreservingAsync(); await SelectSavedAsync(id);
            }, "Interner synthetischer Selbsttest protokolliert; amtlicher ERiC-Prüflauf nicht ausgeführt."),
            () => Enabled() && data is not null);
        ReadCommand = new UiCommand(
            () => run(ReadSelectedAsync, "Historischen Vorbereitungsnachweis gelesen."),
            () => Enabled() && history is not null);
        // Two user steps guard the export: declining the confirmation or cancelling the file
        // dialog ends it without calling the service.
        ExportCommand = new UiCommand(async () =>
            {
                if (!interaction.Confirm("Der lokale Vorbereitungsnachweis wird als unverschlüsselte Textdatei gespeichert. Unter neuem lokalen Dateinamen exportieren?"))
                    return;
                string? path = dialogs.SaveReport();
                if (path is not null)
                    await run(() => Task.Run(() => service.ExportAsync(company!.Id, history!.Id, path)),
                        "Lokalen Vorbereitungsnachweis exportiert.");
            },
            () => Enabled() && dialogs is not null && history is not null && displayedId == history.Id);
    }

    /// <summary>
    /// Shared precondition of all commands: the external gate is open and a company is set.
    /// </summary>
    private bool Enabled() => ready() && service is not null && company is not null;

    public UiCommand LoadCommand { get; }
    public UiCommand BrowsePackageCommand { get; }
    public UiCommand InspectPackageCommand { get; }
    public UiCommand ClearPackageCommand { get; }
    public UiCommand SaveProfileCommand { get; }
    public UiCommand PreviewCommand { get; }
    public UiCommand SavePreparationCommand { get; }
    public UiCommand SelfTestCommand { get; }
    public UiCommand ReadCommand { get; }
    public UiCommand ExportCommand { get; }

    public string CompanyName => company?.Name ?? "Kein Mandant";
    /// <summary>
    /// A pending preview counts as a change, so loading or switching away asks before discarding
    /// it.
    /// </summary>
    public bool HasChanges => profileDirty || noteDirty || preview is not null;
    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }
    public string Display
    {
        get => display;
        private set => Set(ref display, value);
    }
    /// <summary>
    /// Uses the last entry of Profiles, or null when the workspace has none or is not loaded.
    /// </summary>
    public string Readiness => ElsterService.Readiness(data?.Profiles.LastOrDefault());
    public string PackageInfo => package is null
        ? "Kein gespeicherter/geprüfter Paketnachweis. Amtlicher ERiC-Prüflauf nicht verfügbar."
        : $"{package.Files.Count} Dateien gehasht · Manifest {package.Fingerprint}\nNur Inventar: Herkunft, Jahresversion und API nicht als Laufzeitadapter freigegeben; keine DLL geladen.";
    public string ManufacturerId
    {
        get => manufacturer;
        // Work happens only when Set reports true and no fill is running, so reassigning an equal
        // value marks nothing dirty.
        set { if (Set(ref manufacturer, value) && !filling) { profileDirty = true; Invalidate(); } }
    }
    public bool RegistrationConfirmed
    {
        get => registered;
        set { if (Set(ref registered, value) && !filling) { profileDirty = true; Invalidate(); } }
    }
    public bool TermsReviewed
    {
        get => terms;
        set { if (Set(ref terms, value) && !filling) { profileDirty = true; Invalidate(); } }
    }
    public string ProfileNote
    {
        get => profileNote;
        set { if (Set(ref profileNote, value) && !filling) { profileDirty = true; Invalidate(); } }
    }
    public string PackageRoot
    {
        get => packageRoot;
        // Changing the folder drops the inspected package, because that inventory described the
        // previous folder.
        set { if (Set(ref packageRoot, value) && !filling) { package = null; profileDirty = true; Changed(nameof(PackageInfo)); Invalidate(); } }
    }
    public string Note
    {
        get => note;
        set { if (Set(ref note, value) && !filling) { noteDirty = true; Invalidate(); } }
    }
    public VatReportInfo? SelectedVatReport
    {
        get => vatReport;
        // Changing either selection clears the preview and display, since both belonged to the
        // previous choice.
        set { if (Set(ref vatReport, value) && !filling) Invalidate(); }
    }
    public ElsterRecordInfo? SelectedHistory
    {
        get => history;
        set { if (Set(ref history, value) && !filling) Invalidate(); }
    }

    /// <summary>
    /// Discards everything derived from the current selection (preview, displayed record, field and
    /// case lists, text) without touching saved data or drafts.
    /// </summary>
    private void Invalidate()
    {
        preview = null;
        displayedId = null;
        Fields.Clear(); Cases.Clear(); Display = "";
        RefreshCommands();
    }

    /// <summary>
    /// Returns true at once when nothing is unsaved; otherwise the user's answer decides.
    /// </summary>
    public bool ConfirmDiscard() =>
        !HasChanges ||
        interaction.Confirm("Ungespeicherte ELSTER-Vorbereitung / Profil-/Paketentwürfe verwerfen?");

    public void SetCompany(CompanyInfo? value)
    {
        // Selecting the same company again, including null after null, keeps current drafts
        // untouched.
        if (company?.Id == value?.Id) return;
        company = value;
        Reset();
        Changed(nameof(CompanyName));
    }

    /// <summary>
    /// Writes backing fields directly under filling, then raises each property notification once so
    /// bindings show the empty state.
    /// </summary>
    private void Reset()
    {
        filling = true;
        data = null; package = null; preview = null; displayedId = null;
        vatReport = null; history = null;
        manufacturer = profileNote = packageRoot = note = "";
        registered = terms = false;
        VatReports.Clear(); History.Clear(); Fields.Clear(); Cases.Clear();
        Display = Status = "";
        profileDirty = noteDirty = false;
        filling = false;
        NotifyProfile(); Changed(nameof(Note)); Changed(nameof(SelectedVatReport));
        Changed(nameof(SelectedHistory)); Changed(nameof(Readiness));
        RefreshCommands();
    }

    private void NotifyProfile()
    {
        foreach (string name in new[] { nameof(ManufacturerId), nameof(RegistrationConfirmed),
            nameof(TermsReviewed), nameof(ProfileNote), nameof(PackageRoot), nameof(PackageInfo) })
            Changed(name);
    }

    /// <summary>
    /// Skips loading while drafts exist, so returning to the screen does not overwrite them.
    /// </summary>
    public Task EnsureLoadedAsync() => HasChanges ? Task.CompletedTask : LoadAsync();

    public async Task LoadAsync()
    {
        Reset();
        // Reset runs before this check, so with no company the screen is left empty.
        if (service is null || company is null) return;
        data = await Task.Run(() => service.LoadAsync(company.Id));
        Populate(null);
    }

    /// <summary>
    /// Snapshots the profile draft, typed path, dirty flag and VAT report selection, reloads, then
    /// restores an unsaved draft over the stored profile that Populate writes. Example: an unsaved
    /// manufacturer edit followed by a self-test still shows the edit afterwards, with profileDirty
    /// true.
    /// </summary>
    private async Task ReloadPreservingAsync()
    {
        ElsterProfileDraft draft = new(manufacturer, registered, terms, profileNote, package);
        string path = packageRoot;
        bool dirty = profileDirty;
        Guid? selected = vatReport?.Id;
        Invalidate();
        data = await Task.Run(() => service.LoadAsync(company!.Id));
        Populate(selected);
        if (dirty)
        {
            filling = true;
            manufacturer = draft.ManufacturerId;
            registered = draft.RegistrationConfirmed;
            terms = draft.TermsReviewed;
            profileNote = draft.SourceNote;
            package = draft.Package;
            // Restored separately because the typed folder may differ from the package root when
            // it has not been inspected yet.
            packageRoot = path;
            filling = false;
            profileDirty = true;
            NotifyProfile();
        }
        RefreshCommands();
    }

    private void Populate(Guid? selected)
    {
        filling = true;
        VatReports.Clear(); History.Clear();
        foreach (VatReportInfo report in data!.VatReports) VatReports.Add(report);
        foreach (ElsterRecordInfo record in data.History) History.Add(record);
        // Selection is re-matched by id; if that report is no longer listed, or no id was given,
        // it becomes null. History selection is always cleared.
        vatReport = VatReports.SingleOrDefault(x => x.Id == selected);
        history = null;
        ElsterProfile? profile = data.Profiles.LastOrDefault();
        manufacturer = profile?.ManufacturerId ?? "";
        registered = profile?.RegistrationConfirmed ?? false;
        terms = profile?.TermsReviewed ?? false;
        profileNote = profile?.SourceNote ?? "";
        package = profile?.Package;
        // The folder shown comes from the stored package's root, or is empty when the profile has
        // no package.
        packageRoot = package?.Root ?? "";
        filling = false;
        NotifyProfile();
        Changed(nameof(Readiness)); Changed(nameof(SelectedVatReport)); Changed(nameof(SelectedHistory));
        Status = $"{data.VatReports.Count} gespeicherte UStVA-Stände · {data.Profiles.Count} Voraussetzungsversionen · {data.History.Count} lokale Nachweise. Keine Zertifikate oder PINs erforderlich für diese interne Vorbereitung.";
        RefreshCommands();
    }

    private async Task SelectSavedAsync(Guid id)
    {
        // Single throws if the saved id is missing from the reloaded history.
        history = History.Single(x => x.Id == id);
        Changed(nameof(SelectedHistory));
        await ReadSelectedAsync();
    }

    private async Task ReadSelectedAsync()
    {
        // Invalidates first, so with no selection the display simply stays cleared.
        Invalidate();
        if (history is null) return;
        ElsterSavedRecord record = await Task.Run(() => service.ReadAsync(company!.Id, history.Id));
        Display = ElsterService.Render(record);
        displayedId = history.Id;
        // A record may carry a preparation, a self-test, both or neither; each part fills its own
        // list.
        if (record.Payload.Preparation is { } model)
            foreach (ElsterField field in model.Fields) Fields.Add(field);
        if (record.Payload.SelfTest is { } test)
            foreach (ElsterSelfTestCase item in test.Cases) Cases.Add(item);
        RefreshCommands();
    }

    /// <summary>
    /// The null-conditional call skips any command property that has not been assigned yet.
    /// </summary>
    public void RefreshCommands() =>
        Array.ForEach(new[] { LoadCommand, BrowsePackageCommand, InspectPackageCommand, ClearPackageCommand,
            SaveProfileCommand, PreviewCommand, SavePreparationCommand, SelfTestCommand, ReadCommand,
            ExportCommand }, x => x?.Refresh());
}
