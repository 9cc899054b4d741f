/*
 * Drives the desktop screen for preparing a VAT advance return (UStVA) for the selected company
 * and year. It loads a workspace from VatService and splits it into bindable collections:
 * journals, payment candidates, stored reports and the review of the selected journal. Three dirty
 * flags track unsaved year settings, journal review and report inputs, and a filling flag keeps
 * programmatic population from setting them. A preview is computed only from saved data and can
 * then be stored as a report. XML preview and export are offered only for the stored report that
 * was last read and is shown, with the XML inputs unchanged since that preview.
 */
using RenmeVik.Application.Vat;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Vat;
using RenmeVik.Desktop.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenmeVik.Desktop.ViewModels;

public sealed class VatViewModel : ObservableObject
{
    private readonly VatService service; private readonly IVatDialogs dialogs;
    private readonly IUserInteraction interaction; private readonly Func<Func<Task>, string, Task> run; private readonly Func<bool> ready;
    /// <summary>
    /// While filling is true, property setters update values without marking anything dirty.
    /// settingsDirty covers frequency and settings note; reviewDirty covers the journal review
    /// draft; reportDirty covers period, amendment, report note and warning confirmation.
    /// </summary>
    private CompanyInfo? company; private VatWorkspace? data; private VatPreview? preview; private bool filling, settingsDirty, reviewDirty, reportDirty;
    /// <summary>
    /// Set only by ReadSelectedAsync once a stored report has been read and rendered, and cleared
    /// whenever the display is invalidated. Report export and XML preparation require it to equal
    /// the selected report's id, so they act only on the report actually shown.
    /// </summary>
    private Guid? displayedReportId;
    private VatJournal? journal; private VatLine? line; private VatField? selectedField;
    private VatJournal? payment; private VatAssignment? assignment; private VatReportInfo? report;
    private VatFrequency frequency = VatFrequency.Monthly; private string settingsNote = "", reviewNote = "", taxDate = "", amount = "", evidence = "", period = "10", reportNote = "", display = "", status = "";
    private bool excluded, amendment, warnings;

    /// <summary>
    /// Only an initial value; Reset overwrites it with Year, and selecting or reading a report sets
    /// it to that report's year.
    /// </summary>
    private int xmlYear = 2026;
    /// <summary>
    /// Starts at the current calendar year if VatForm lists it, otherwise at the last listed year.
    /// </summary>
    private int year = VatForm.Years.Contains(DateTime.Today.Year) ? DateTime.Today.Year : VatForm.Years[^1];
    private string xmlTaxNumber = "";
    private string xmlSupplier = "";
    private string xmlDisplay = "";
    private string xmlStatus = "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";
    private bool xmlApproved;
    private VatXmlDocument? xmlPreview;

    /// <summary>
    /// run executes an async action under the given success message; ready gates every command
    /// through Enabled.
    /// </summary>
    public VatViewModel(VatService service, IVatDialogs dialogs, IUserInteraction interaction,
        Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service; this.dialogs = dialogs; this.interaction = interaction; this.run = run; this.ready = ready;
        // Asks before discarding unsaved inputs; on refusal the load is skipped and a completed
        // task is returned.
        LoadCommand = new UiCommand(() => ConfirmDiscard() ? run(LoadAsync, "UStVA-Vorbereitung geladen.") : Task.CompletedTask, Enabled);
        SaveSettingsCommand = new UiCommand(() => run(async () =>
        {
            // Passes the version of the latest stored settings entry for this year and the current
            // policy version, each 0 when none exists.
            await Task.Run(() => service.SaveSettingsAsync(company!.Id, Year,
                data!.Settings.LastOrDefault(x => x.Year == Year)?.Version ?? 0, Frequency, data.Policy?.Version ?? 0, SettingsNote));
            // Clearing the flag before the reload lets Populate's stored values stand instead of
            // the just-saved inputs being restored as a dirty draft.
            settingsDirty = false;
            await ReloadPreservingAsync();
        }, "Jahreseinstellungen gespeichert."), () => Enabled() && data is not null && settingsDirty);
        SaveReviewCommand = new UiCommand(() => run(async () =>
        {
            // The review version is that of the latest history entry for this journal and year, or
            // 0 for a first review; the whole draft assignment list is sent.
            await Task.Run(() => service.SaveReviewAsync(company!.Id, Year, journal!.Id,
                data!.ReviewHistory.LastOrDefault(x => x.JournalId == journal.Id && x.Year == Year)?.Version ?? 0,
                data.Policy?.Version ?? 0, Excluded, ReviewNote, Assignments.ToArray()));
            reviewDirty = false;
            await ReloadPreservingAsync();
        }, "Buchungsprüfung gespeichert."), () => Enabled() && data is not null && journal is not null && reviewDirty);
        // Builds one assignment from the selected source line, field, tax date, amount, evidence
        // and optional payment. It is added only to the draft and is persisted only through
        // SaveReviewCommand.
        AddAssignmentCommand = new UiCommand(() => run(() =>
        {
            if (line is null || selectedField is null) throw new DomainValidationException("Quellposition und Kennzahl auswählen.");
            if (Excluded) throw new DomainValidationException("Für eine Zuordnung den Ausschluss zuerst abwählen.");
            if (!DateOnly.TryParseExact(TaxDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date)) throw new DomainValidationException("Steuerdatum als yyyy-MM-dd eingeben.");
            // Parsed with de-DE rules and no thousands separators: "-1234,56" yields -1234.56,
            // while "1.234,56" is rejected.
            if (!decimal.TryParse(Amount, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out var value)) throw new DomainValidationException("Betrag als Dezimalzahl mit Komma eingeben.");
            // Return values are discarded; the calls serve only as checks on the amount and on the
            // evidence text with a limit of 1000.
            VatCalculator.Money(value); VatCalculator.Text(Evidence, 1000);
            Assignments.Add(new VatAssignment(line.Position, selectedField.Code, date, value, payment?.Id, Evidence));
            reviewDirty = true; Invalidate(); return Task.CompletedTask;
        }, "Teilbetrag dem Prüfentwurf hinzugefügt."), () => Enabled() && journal is not null);
        // Removing from the draft also clears the selection, which disables this command again
        // through RefreshCommands.
        RemoveAssignmentCommand = new UiCommand(() => { if (assignment is not null) { Assignments.Remove(assignment); SelectedAssignment = null; reviewDirty = true; Invalidate(); } return Task.CompletedTask; }, () => Enabled() && assignment is not null);
        // Goes through the Payment setter, so clearing the payment also marks the review dirty.
        ClearPaymentCommand = new UiCommand(() => { Payment = null; return Task.CompletedTask; }, () => Enabled() && payment is not null);
        PreviewCommand = new UiCommand(() => run(async () =>
        {
            // Old preview state is cleared before validation, so a failed attempt leaves no stale
            // figures on screen.
            preview = null; displayedReportId = null; warnings = false; Changed(nameof(WarningsConfirmed)); Display = ""; Values.Clear();
            // The service computes from stored data, so unsaved settings or review edits would not
            // be reflected and are refused.
            if (settingsDirty || reviewDirty) throw new DomainValidationException("Einstellungen und Buchungsprüfung zuerst speichern.");
            // Period is passed on as a plain integer code; no month or quarter range check happens
            // here.
            if (!int.TryParse(Period, out var code)) throw new DomainValidationException("Monat 1–12 oder Quartal 1–4 eingeben.");
            preview = await Task.Run(() => service.PreviewAsync(company!.Id, Year, code, Amendment));
            foreach (var item in preview.Result.Values) Values.Add(item);
            Display = Describe(preview.Result); RefreshCommands();
        }, "Vorbereitung berechnet; noch nicht gespeichert."), () => Enabled() && data is not null);
        SaveReportCommand = new UiCommand(() => run(async () =>
        {
            var id = await Task.Run(() => service.SaveReportAsync(company!.Id, preview!, ReportNote, WarningsConfirmed));
            // After the reload the new report is selected by the id returned from the save.
            // Reading it sets displayedReportId, which makes export and XML preparation available;
            // Single throws unless exactly one report matches.
            preview = null; reportDirty = false; await ReloadPreservingAsync(); report = data!.Reports.Single(x => x.Id == id); Changed(nameof(SelectedReport)); await ReadSelectedAsync();
        }, "Unveränderlicher lokaler UStVA-Stand gespeichert."), () => Enabled() && preview is not null && !settingsDirty && !reviewDirty);
        ReadReportCommand = new UiCommand(() => run(ReadSelectedAsync, "Gespeicherten UStVA-Stand gelesen."), () => Enabled() && report is not null);
        ExportCommand = new UiCommand(async () =>
        {
            // Confirmation comes before the file dialog; a cancelled dialog returns no path and
            // nothing is exported.
            if (!interaction.Confirm("Der Prüfnachweis enthält Buchhaltungsdaten und wird als unverschlüsselte Textdatei gespeichert. Lokal exportieren?")) return;
            if (dialogs.SaveReport() is { } path) await run(() => Task.Run(() => service.ExportAsync(company!.Id, report!.Id, path)), "Prüfnachweis lokal exportiert.");
        }, () => Enabled() && report is not null && displayedReportId == report?.Id && dialogs is not null);
        PreviewXmlCommand = new UiCommand(() => run(async () =>
        {
            ResetXmlPreview();
            // The report id is captured before the background call, so a selection change during
            // the await does not change which report is previewed.
            var selected = report!.Id;
            xmlPreview = await Task.Run(() => service.PreviewXmlAsync(company!.Id, selected, XmlOptions(),
                DateOnly.FromDateTime(DateTime.Today)));
            XmlDisplay = xmlPreview.Xml;
            // The status combines the year, period and source hash returned by the service with
            // the selected report's version.
            XmlStatus = $"XML-Vorschau für {xmlPreview.Year}, ELSTER-Zeitraum {xmlPreview.Period}, lokaler Stand {report!.Version}. " +
                $"SHA-256 Quelle: {xmlPreview.SourceSha256}. " + "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";
            RefreshCommands();
        }, "Lokale XML-Vorprüfung abgeschlossen. Noch keine Datei gespeichert oder übertragen."), CanPrepareXml);
        ExportXmlCommand = new UiCommand(async () =>
        {
            // The file name suggested by the dialog comes from the current XML preview.
            if (dialogs.SaveXml(xmlPreview!.FileName) is { } path)
            {
                // Report id, options and previewed document are copied into locals before the
                // await, so the export receives exactly the values in place when the path was
                // chosen.
                var selected = report!.Id;
                var options = XmlOptions();
                var document = xmlPreview;
                await run(async () =>
                {
                    await Task.Run(() => service.ExportXmlAsync(company!.Id, selected, options, document, path));
                    XmlStatus = "XML-Datei lokal gespeichert: " + path + ". In Mein ELSTER UStVA " +
                        document.Year + " öffnen, XML importieren, alle Felder und die automatisch berechnete Zahllast prüfen. " +
                        "Nur Sie senden dort ab. " + "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";
                }, "XML lokal gespeichert; keine Verbindung zu ELSTER aufgebaut.");
            }
        }, () => CanPrepareXml() && xmlPreview is not null && XmlApproved && dialogs is not null);
    }
    /// <summary>
    /// Every command depends on this, so nothing runs until ready() is true and a service and
    /// company are present.
    /// </summary>
    private bool Enabled() => ready() && service is not null && company is not null;
    public UiCommand LoadCommand { get; } public UiCommand SaveSettingsCommand { get; } public UiCommand SaveReviewCommand { get; }
    public UiCommand AddAssignmentCommand { get; } public UiCommand RemoveAssignmentCommand { get; } public UiCommand ClearPaymentCommand { get; }
    public UiCommand PreviewCommand { get; } public UiCommand SaveReportCommand { get; } public UiCommand ReadReportCommand { get; } public UiCommand ExportCommand { get; }
    public UiCommand PreviewXmlCommand { get; } public UiCommand ExportXmlCommand { get; }
    public IReadOnlyList<int> XmlYears => VatXmlExport.SupportedYears;
    public IReadOnlyList<int> Years => VatForm.Years;
    public int Year
    {
        get => year;
        set
        {
            // Values outside VatForm.Years are ignored silently.
            if (value == year || !Years.Contains(value)) return;
            // On refusal the change notification pushes the unchanged year back to the bound
            // control.
            if (!ready() || !ConfirmDiscard()) { Changed(nameof(Year)); return; }
            // Reset clears data, so the loaded workspace is kept and restored; Populate then
            // rebuilds the lists for the new year without calling the service again.
            var loaded = data;
            year = value;
            Reset();
            Changed(nameof(Year));
            Changed(nameof(Fields));
            Field = null;
            data = loaded;
            if (data is not null) Populate(null);
        }
    }
    /// <summary>
    /// Changing any XML input drops the current XML preview and its approval.
    /// </summary>
    public int XmlYear
    {
        get => xmlYear;
        set { if (Set(ref xmlYear, value)) ResetXmlPreview(); }
    }

    public string XmlTaxNumber
    {
        get => xmlTaxNumber;
        set { if (Set(ref xmlTaxNumber, value)) ResetXmlPreview(); }
    }

    public string XmlSupplier
    {
        get => xmlSupplier;
        set { if (Set(ref xmlSupplier, value)) ResetXmlPreview(); }
    }

    public string XmlDisplay { get => xmlDisplay; private set => Set(ref xmlDisplay, value); }
    public string XmlStatus { get => xmlStatus; private set => Set(ref xmlStatus, value); }
    /// <summary>
    /// Approval gates ExportXmlCommand, so command state is refreshed on every change.
    /// </summary>
    public bool XmlApproved
    {
        get => xmlApproved;
        set { if (Set(ref xmlApproved, value)) RefreshCommands(); }
    }

    private VatXmlOptions XmlOptions() => new(XmlYear, XmlTaxNumber, XmlSupplier);

    /// <summary>
    /// XML needs a displayed stored report with no pending settings, review or report edits and no
    /// unsaved preview. The report's year must equal a supported XmlYear, a tax number must be
    /// entered and the supplier must not be blank.
    /// </summary>
    private bool CanPrepareXml() =>
        Enabled() && service.CanExportXml && report is not null && displayedReportId == report.Id &&
        !settingsDirty && !reviewDirty && !reportDirty && preview is null && report.Year == XmlYear &&
        XmlYears.Contains(XmlYear) && XmlTaxNumber.Length > 0 && !string.IsNullOrWhiteSpace(XmlSupplier);

    /// <summary>
    /// The field is written directly and the change raised explicitly, so every new XML preview
    /// needs a fresh approval before export.
    /// </summary>
    private void ResetXmlPreview()
    {
        xmlPreview = null;
        xmlApproved = false;
        XmlDisplay = "";
        XmlStatus = "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";
        Changed(nameof(XmlApproved));
        RefreshCommands();
    }
    public ObservableCollection<VatJournal> Journals { get; } = [];
    public ObservableCollection<VatLine> Lines { get; } = [];
    public ObservableCollection<VatJournal> Payments { get; } = [];
    public ObservableCollection<VatAssignment> Assignments { get; } = [];
    public ObservableCollection<VatReportInfo> Reports { get; } = [];
    public ObservableCollection<VatValue> Values { get; } = [];
    /// <summary>
    /// Depends on Year; the Year setter raises a change for it and clears the selected field.
    /// </summary>
    public IReadOnlyList<VatField> Fields => VatForm.ForYear(Year).Fields;
    public IReadOnlyList<VatChoice<VatFrequency>> Frequencies { get; } = [new(VatFrequency.Monthly, "Monatlich"), new(VatFrequency.Quarterly, "Vierteljährlich")];
    public string CompanyName => company?.Name ?? "Kein Mandant";
    /// <summary>
    /// Any typed XML tax number or supplier also counts as unsaved, so it triggers discard
    /// confirmation and stops EnsureLoadedAsync from reloading.
    /// </summary>
    public bool HasChanges => settingsDirty || reviewDirty || reportDirty || preview is not null || XmlTaxNumber.Length > 0 || XmlSupplier.Length > 0;
    public string Status { get => status; private set => Set(ref status, value); }
    public string Display { get => display; private set => Set(ref display, value); }
    /// <summary>
    /// Each of these editable setters marks its group dirty only when the value really changed and
    /// not while filling, then invalidates the preview.
    /// </summary>
    public VatFrequency Frequency { get => frequency; set { if (Set(ref frequency, value) && !filling) { settingsDirty = true; Invalidate(); } } }
    public string SettingsNote { get => settingsNote; set { if (Set(ref settingsNote, value) && !filling) { settingsDirty = true; Invalidate(); } } }
    public string ReviewNote { get => reviewNote; set { if (Set(ref reviewNote, value) && !filling) { reviewDirty = true; Invalidate(); } } }
    public bool Excluded { get => excluded; set { if (Set(ref excluded, value) && !filling) { reviewDirty = true; Invalidate(); } } }
    public VatJournal? SelectedJournal
    {
        get => journal;
        set
        {
            // Journals are compared by id, so selecting a reloaded instance of the same journal
            // does nothing.
            if (journal?.Id == value?.Id) return;
            if (filling) { journal = value; Changed(nameof(SelectedJournal)); return; }
            // On refusal the change notification restores the previous selection in the UI; on
            // acceptance FillReview replaces the draft with the stored review.
            if (!ready() || reviewDirty && !interaction.Confirm("Ungespeicherte Buchungsprüfung verwerfen?")) { Changed(nameof(SelectedJournal)); return; }
            journal = value; Changed(nameof(SelectedJournal)); FillReview();
        }
    }
    public VatLine? SelectedLine { get => line; set => Set(ref line, value); }
    public VatField? Field { get => selectedField; set => Set(ref selectedField, value); }
    public VatJournal? Payment { get => payment; set { if (Set(ref payment, value) && !filling) { reviewDirty = true; Invalidate(); } } }
    /// <summary>
    /// Refreshes commands so RemoveAssignmentCommand follows the selection.
    /// </summary>
    public VatAssignment? SelectedAssignment { get => assignment; set { Set(ref assignment, value); RefreshCommands(); } }
    public string TaxDate { get => taxDate; set { if (Set(ref taxDate, value) && !filling) { reviewDirty = true; Invalidate(); } } }

    public string Amount
    {
        get => amount;
        set
        {
            if (!Set(ref amount, value) || filling)
                return;

            reviewDirty = true;
            Invalidate();
        }
    }
    public string Evidence { get => evidence; set { if (Set(ref evidence, value) && !filling) { reviewDirty = true; Invalidate(); } } }
    /// <summary>
    /// Period and Amendment change which figures a preview covers, so they mark the report inputs
    /// dirty and invalidate any preview.
    /// </summary>
    public string Period
    {
        get => period;
        set
        {
            if (Set(ref period, value) && !filling)
            {
                reportDirty = true;
                Invalidate();
            }
        }
    }

    public bool Amendment { get => amendment; set { if (Set(ref amendment, value) && !filling) { reportDirty = true; Invalidate(); } } }
    /// <summary>
    /// The note and warning confirmation only refresh commands, leaving an existing preview in
    /// place because they do not alter its figures.
    /// </summary>
    public string ReportNote { get => reportNote; set { if (Set(ref reportNote, value) && !filling) { reportDirty = true; RefreshCommands(); } } }
    public bool WarningsConfirmed { get => warnings; set { if (Set(ref warnings, value) && !filling) { reportDirty = true; RefreshCommands(); } } }
    /// <summary>
    /// Selecting a report syncs XmlYear to it, or to Year when cleared, and invalidates the
    /// display; the report must be read again before export.
    /// </summary>
    public VatReportInfo? SelectedReport { get => report; set { if (Set(ref report, value)) { XmlYear = value?.Year ?? Year; Invalidate(); } } }
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte UStVA-Eingaben / Vorschau verwerfen?");
    public void SetCompany(CompanyInfo? value)
    {
        // Reselecting the same company keeps all state; a different one, or none, resets
        // everything.
        if (company?.Id == value?.Id) return; company = value; Reset(); Changed(nameof(CompanyName));
    }
    /// <summary>
    /// Clears workspace, selections, XML inputs and report inputs back to defaults. reviewDirty is
    /// cleared through FillReview, which runs with journal already null.
    /// </summary>
    private void Reset()
    {
        data = null; preview = null; displayedReportId = null; journal = null; report = null; xmlTaxNumber = xmlSupplier = ""; xmlYear = Year; ResetXmlPreview();
        Changed(nameof(XmlTaxNumber)); Changed(nameof(XmlSupplier)); Changed(nameof(XmlYear));
        filling = true; settingsNote = reportNote = ""; frequency = VatFrequency.Monthly; period = DefaultPeriod(frequency); amendment = warnings = false; filling = false;
        Journals.Clear(); Payments.Clear(); Reports.Clear(); Values.Clear(); Display = Status = ""; FillReview(); settingsDirty = reportDirty = false;
        foreach (var name in new[] { nameof(SettingsNote), nameof(Frequency), nameof(Period), nameof(Amendment), nameof(WarningsConfirmed), nameof(ReportNote), nameof(SelectedReport) }) Changed(name);
        RefreshCommands();
    }
    /// <summary>
    /// Reloads only when nothing unsaved would be lost.
    /// </summary>
    public Task EnsureLoadedAsync() => HasChanges ? Task.CompletedTask : LoadAsync();
    public async Task LoadAsync()
    {
        // The selected journal id is taken before Reset clears it, so Populate can reselect the
        // same journal after loading.
        var id = journal?.Id; Reset();
        if (service is null || company is null) return;
        data = await Task.Run(() => service.LoadAsync(company.Id));
        Populate(id);
    }
    /// <summary>
    /// Reloads stored data after a save while keeping any still-unsaved draft. The settings and
    /// review inputs are snapshotted because Populate and FillReview overwrite them, then restored
    /// only for groups that were dirty.
    /// </summary>
    private async Task ReloadPreservingAsync()
    {
        var id = journal?.Id; data = await Task.Run(() => service.LoadAsync(company!.Id));
        var settings = settingsNote; var freq = frequency; var note = reviewNote; var skip = excluded;
        var assignments = Assignments.ToArray(); var reviewWasDirty = reviewDirty; var settingsWasDirty = settingsDirty; var amount = this.amount; var evidence = this.evidence; var date = taxDate;
        var pendingLine = line?.Position;
        var pendingPayment = payment?.Id;
        Populate(id);
        if (settingsWasDirty) { settingsNote = settings; frequency = freq; settingsDirty = true; Changed(nameof(SettingsNote)); Changed(nameof(Frequency)); }
        if (reviewWasDirty)
        {
            reviewNote = note; excluded = skip; Assignments.Clear(); foreach (var item in assignments) Assignments.Add(item); reviewDirty = true;
            this.amount = amount; this.evidence = evidence; taxDate = date;
            // The line and payment are resolved again by position and id against the rebuilt
            // collections; if they no longer exist the selection becomes null.
            line = Lines.SingleOrDefault(x => x.Position == pendingLine);
            payment = Payments.SingleOrDefault(x => pendingPayment == x.Id);
            foreach (var name in new[] { nameof(ReviewNote), nameof(Excluded), nameof(Amount), nameof(Evidence), nameof(TaxDate), nameof(SelectedLine), nameof(Payment) }) Changed(name);
        }
        RefreshCommands();
    }
    private void Populate(Guid? journalId)
    {
        filling = true; Journals.Clear(); Payments.Clear(); Reports.Clear();
        var relevant = data!.RelevantJournals(Year).Select(x => x.Id).ToHashSet();
        // OrderByDescending on a bool puts journals relevant for the year first and keeps the
        // workspace order within each group.
        foreach (var item in data.Journals.OrderByDescending(x => relevant.Contains(x.Id)))
        {
            Journals.Add(item);
            // Payment candidates are journals booked in the selected year that are neither
            // reversed nor reversals themselves.
            if (item.BookingDate.Year == Year && !item.Reversed && item.ReversesId is null) Payments.Add(item);
        }
        foreach (var item in data.Reports.Where(x => x.Year == Year)) Reports.Add(item);
        var setting = data.Settings.LastOrDefault(x => x.Year == Year); frequency = setting?.Frequency ?? VatFrequency.Monthly;
        // A period typed by the user, or one belonging to an existing preview, is kept; otherwise
        // it follows the stored frequency.
        if (!reportDirty && preview is null) { period = DefaultPeriod(frequency); Changed(nameof(Period)); }
        settingsNote = setting?.ReviewNote ?? ""; journal = Journals.FirstOrDefault(x => journalId is { } id && x.Id == id); filling = false;
        Changed(nameof(Frequency)); Changed(nameof(SettingsNote)); Changed(nameof(SelectedJournal)); FillReview();
        // Counts journals whose latest review for the year, in history order, was made under the
        // current policy version.
        var reviewed = data.ReviewHistory.Where(x => x.Year == Year).GroupBy(x => x.JournalId).Count(x => x.Last().PolicyVersion == data.Policy?.Version);
        Status = $"{Year} · Steuergrundlagen v{data.Policy?.Version ?? 0}, freigegeben: {data.Policy?.Approved ?? false} · {relevant.Count} relevante Journalbuchungen · {reviewed} aktuell geprüft · {Reports.Count} gespeicherte Stände. Turnus und steuerliche Einordnung fachlich prüfen.";
        RefreshCommands();
    }
    /// <summary>
    /// Rebuilds the review draft for the selected journal from its latest stored review for the
    /// year, or empty if none exists; afterwards the draft is not dirty.
    /// </summary>
    private void FillReview()
    {
        filling = true; Lines.Clear(); Assignments.Clear(); line = null; payment = null; assignment = null; amount = evidence = ""; excluded = false; reviewNote = ""; taxDate = "";
        if (journal is not null)
        {
            foreach (var item in journal.Lines) Lines.Add(item);
            // The tax date is prefilled from the booking date only when the booking falls in the
            // selected year; otherwise it stays empty.
            if (journal.BookingDate.Year == Year) taxDate = journal.BookingDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var review = data?.ReviewHistory.LastOrDefault(x => x.JournalId == journal.Id && x.Year == Year);
            if (review is not null)
            {
                excluded = review.Excluded; reviewNote = review.Note; foreach (var item in review.Assignments) Assignments.Add(item);
            }
        }
        reviewDirty = false; filling = false;
        foreach (var name in new[] { nameof(SelectedLine), nameof(Payment), nameof(SelectedAssignment), nameof(Amount), nameof(Evidence), nameof(TaxDate), nameof(Excluded), nameof(ReviewNote) }) Changed(name);
        RefreshCommands();
    }
    private void Invalidate()
    {
        // Any input change drops the unsaved preview, the display of a stored report, the warning
        // confirmation and the XML preview together.
        preview = null; displayedReportId = null; warnings = false; ResetXmlPreview();
        Changed(nameof(WarningsConfirmed)); Values.Clear(); Display = ""; RefreshCommands();
    }
    private async Task ReadSelectedAsync()
    {
        // Clears everything first, so a failed read leaves displayedReportId null and export stays
        // disabled.
        preview = null; displayedReportId = null; ResetXmlPreview(); Display = ""; Values.Clear();
        if (report is null) return;
        var saved = await Task.Run(() => service.ReadReportAsync(company!.Id, report.Id));
        displayedReportId = report.Id;
        // XmlYear follows the year stored in the report's payload, which also resets the XML
        // preview.
        XmlYear = saved.Payload.Result.Year;
        Display = VatService.Render(saved); foreach (var item in saved.Payload.Result.Values) Values.Add(item); RefreshCommands();
    }
    /// <summary>
    /// In the current year the default follows today's month, otherwise month 1. In August and
    /// quarterly this gives (8 - 1) / 3 + 1 = 3; monthly gives 8; any other year gives 1.
    /// </summary>
    private string DefaultPeriod(VatFrequency value)
    {
        var month = Year == DateTime.Today.Year ? DateTime.Today.Month : 1;
        return (value == VatFrequency.Quarterly ? (month - 1) / 3 + 1 : month).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Builds the text for an unsaved preview, ending with the result's warnings one per line;
    /// stored reports use VatService.Render instead.
    /// </summary>
    private static string Describe(VatResult r) => $"""
        VORSCHAU – NICHT GESPEICHERT / NICHT ÜBERMITTELT
        {r.From:yyyy-MM-dd} bis {r.Until:yyyy-MM-dd} · Kz10 Berichtigung: {r.IsAmendment}
        Umsatzsteuer {r.OutputTax:0.00} EUR · Vorsteuer {r.InputTax:0.00} EUR · weitere Steuer {r.OtherTax:0.00} EUR · Sondervorauszahlung {r.Advance:0.00} EUR
        Kz83 Vorauszahlung (+) / Überschuss (−): {r.Payable:0.00} EUR
        {r.Evidence.Count} Einzelzuordnungen.
        {string.Join("\n", r.Warnings)}
        """;
    /// <summary>
    /// The null-conditional call lets this run even while some command properties are still
    /// unassigned.
    /// </summary>
    public void RefreshCommands()
    { foreach (var item in new UiCommand?[] { LoadCommand, SaveSettingsCommand, SaveReviewCommand, AddAssignmentCommand, RemoveAssignmentCommand, ClearPaymentCommand, PreviewCommand, SaveReportCommand, ReadReportCommand, ExportCommand, PreviewXmlCommand, ExportXmlCommand }) item?.Refresh(); }
}
