/*
 * Runs a per-company e-invoice archive screen: it loads the archived catalog through
 * EInvoiceService, filters it by the search text into Invoices, and for the selected invoice reads
 * its stored check history and shows one assessment. Inspecting a local file produces an in-memory
 * pending result that blocks selection and filtering until it is archived or discarded. Service
 * work goes through the injected run delegate together with a completion message. Commands stay
 * disabled until SetCompany supplies a company and ready returns true.
 */
using System.Collections.ObjectModel;
using RenmeVik.Domain.EInvoices;
using RenmeVik.Application.EInvoices;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed class EInvoicesViewModel : ObservableObject
{
    private readonly EInvoiceService service;
    private readonly IEInvoiceDialogs dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Receives each unit of async work together with the completion message for that action.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private CompanyInfo? company;
    /// <summary>
    /// Unarchived inspection result; while it is set, HasChanges is true.
    /// </summary>
    private EInvoiceInspection? pending;
    /// <summary>
    /// The assessment currently shown; every display property is computed from it.
    /// </summary>
    private EInvoiceAssessment? current;
    private EInvoiceListItem? selected;
    private EInvoiceHistoryItem? selectedHistory;
    /// <summary>
    /// True only while Filter rebuilds Invoices, so the SelectedInvoice setter does not take its
    /// same-id shortcut during the rebuild.
    /// </summary>
    private bool filling;
    private bool loaded;
    private Func<EInvoiceDetail, Task>? transfer;
    private IReadOnlyList<EInvoiceInfo> catalog = Array.Empty<EInvoiceInfo>();
    private string info = "", search = "";
    public ObservableCollection<EInvoiceListItem> Invoices { get; } = [];
    public ObservableCollection<EInvoiceHistoryItem> History { get; } = [];
    public ObservableCollection<EInvoiceLine> Lines { get; } = [];
    public EInvoicesViewModel(EInvoiceService service, IEInvoiceDialogs dialogs, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service; this.dialogs = dialogs; this.interaction = interaction; this.run = run; this.ready = ready;
        // If the user refuses to discard a pending inspection, nothing is reloaded.
        LoadCommand = new UiCommand(() => ConfirmDiscard() ? run(LoadAsync, "E-Rechnungsarchiv geladen.") : Task.CompletedTask, Enabled);
        InspectCommand = new UiCommand(InspectAsync, () => Enabled() && dialogs is not null);
        ArchiveCommand = new UiCommand(ArchiveAsync, () => Enabled() && pending is not null);
        // Revalidation only applies to an archived selection, never while an inspection is
        // pending.
        RevalidateCommand = new UiCommand(RevalidateAsync, () => Enabled() && pending is null && selected is not null);
    }
    private bool Enabled() => service is not null && company is not null && ready();
    public UiCommand LoadCommand { get; }
    public UiCommand InspectCommand { get; }
    public UiCommand ArchiveCommand { get; }
    public UiCommand? TransferCommand { get; private set; }
    public void ConfigureTransfer(Func<EInvoiceDetail, Task> action)
    {
        transfer = action;
        // TransferCommand stays null until this runs; the command re-reads the full detail of the
        // current selection and hands it to the configured action.
        TransferCommand = new UiCommand(() => run(async () => { if (selected is not null) { await transfer(await service.ReadAsync(company!.Id, selected.Id)); } },
            "E-Rechnung als prüfbaren Erfassungsentwurf übernommen."),
            () => ready() && selected is not null && pending is null && service is not null);
        // Lets the view bind to the newly created command.
        Changed(nameof(TransferCommand));
    }
    public UiCommand RevalidateCommand { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant ausgewählt";
    public bool HasChanges => pending is not null;
    public bool CanSelectArchive => !HasChanges && ready();
    public string Info { get => info; private set => Set(ref info, value); }
    public string Search
    {
        get => search;
        // Set reports a change only when the value differs, so retyping the same text does not
        // refilter.
        set { if (Set(ref search, value)) { Filter(); } }
    }
    public string Status => current is null ? "Keine E-Rechnung ausgewählt oder geprüft."
        : (selectedHistory is null || selected is null ? "Noch nicht archivierte Eingangsprüfung\n" : $"Angezeigter Prüfstand {selectedHistory.Version} vom {selectedHistory.Timestamp:O} · aktuell gespeicherter Stand {selected.Version}\n")
        + EInvoiceAssessment.Label(current.Status) + "\n" + current.Explanation;
    public string SourceDetails => pending is null
        ? (selected is null ? "" : $"Original: {selected.Info.FileName} · Beleg-ID {selected.Id}\nSHA-256 Original: {selected.Info.Sha256}\nEmpfangen am {selected.Info.ReceivedUtc:O} · aktueller Prüfstand {selected.Version}")
        : "Noch nicht archiviert: " + pending.FileName + "\nSHA-256 Original: " + pending.Assessment.InputHash;
    public string Summary
    {
        get
        {
            var r = current?.Reading;
            return r is null ? "Für diesen Inhalt ist keine strukturierte Rechnungsansicht verfügbar."
                : $"{r.Syntax} · {r.Profile}\nNummer: {r.Number} · Datum: {r.IssueDate} · Dokumentart-Code: {r.TypeCode}\n\nLieferant / Absender:\n{r.Seller}\n\nEmpfänger:\n{r.Buyer}\n\nWährung: {r.Currency}\nNetto: {r.Net:G29} · Steuer: {r.Tax:G29} · Brutto: {r.Gross:G29} · Zahlbetrag: {r.Payable:G29}\n\nOriginalwerte, keine Neuberechnung. Weitere Angaben einschließlich Zahlungsbedingungen, Steueraufschlüsselung und Referenzen stehen unter Alle strukturierten Felder.";
        }
    }
    public string CompleteFields => current?.Reading?.CompleteFields ?? "";
    public string XmlText => current?.Reading?.XmlText ?? "Keine darstellbare Rechnungs-XML. Das unveränderte Original bleibt bei Archivierung als Beleg erhalten.";
    public string Report
    {
        get
        {
            var a = current; if (a is null) { return ""; }
            return $"Regelstand: {a.Rules}\nPrüfpaket SHA-256: {a.RuleSetHash}\nXML SHA-256: {a.XmlHash}\n" +
                $"Eingebetteter Dateiname: {a.EmbeddedName}\n\n" + string.Join("\n\n", a.Checks.Select(c => c.Engine + "\n" +
                (c.Completed ? c.Accepted ? "Bestanden" : "Nicht bestanden" : "Nicht abgeschlossen") + "\n" + c.Report));
        }
    }
    public EInvoiceListItem? SelectedInvoice
    {
        get => selected;
        set
        {
            if (!filling && Equals(selected?.Id, value?.Id)) { return; }
            // While an inspection is pending or the app is not ready, the new value is dropped and
            // the notification makes the view re-read the unchanged selection.
            if (!CanSelectArchive) { Changed(); return; }
            selected = value; Changed(); ClearDisplay(); History.Clear();
            // The read is started but not awaited here; history and display fill in when it
            // finishes.
            if (value is not null) { run(() => ReadSelectedAsync(value.Id), "Archivierte E-Rechnung geladen."); }
            RefreshCommands();
        }
    }
    public EInvoiceHistoryItem? SelectedHistory
    {
        get => selectedHistory;
        // Only a newly chosen non-null entry changes the display; clearing the history selection
        // leaves it as is.
        set { if (Set(ref selectedHistory, value) && value is not null) { Display(value.Info.Assessment); } }
    }
    private void Display(EInvoiceAssessment? assessment)
    {
        current = assessment; Lines.Clear();
        foreach (var line in assessment?.Reading?.Lines ?? Array.Empty<EInvoiceLine>()) { Lines.Add(line); }
        // All these properties are derived, so each must be re-announced whenever current, pending
        // or selected changes.
        foreach (var property in new[] { nameof(Status), nameof(SourceDetails), nameof(Summary), nameof(CompleteFields), nameof(XmlText), nameof(Report), nameof(HasChanges), nameof(CanSelectArchive) })
        { Changed(property); }
        RefreshCommands();
    }
    /// <summary>
    /// Writes the field directly instead of using the SelectedHistory setter, which would display
    /// the entry rather than clear it.
    /// </summary>
    private void ClearDisplay() { selectedHistory = null; Changed(nameof(SelectedHistory)); Display(null); }
    public void RefreshCommands()
    {
        foreach (var command in new[] { LoadCommand, InspectCommand, ArchiveCommand, RevalidateCommand }) { command?.Refresh(); }
        Changed(nameof(CanSelectArchive)); TransferCommand?.Refresh();
    }
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Die noch nicht archivierte E-Rechnungsprüfung verwerfen? Die gewählte Quelldatei bleibt erhalten.");
    public void SetCompany(CompanyInfo? value)
    {
        // Same id, including both null, keeps the loaded state.
        if (Equals(company?.Id, value?.Id)) { return; }
        company = value; pending = null; selected = null; catalog = Array.Empty<EInvoiceInfo>(); Invoices.Clear(); History.Clear();
        loaded = false; search = ""; Info = "";
        ClearDisplay(); Changed(nameof(CompanyName)); Changed(nameof(SelectedInvoice)); Changed(nameof(Search));
    }
    public Task EnsureLoadedAsync() => loaded ? Task.CompletedTask : LoadAsync();
    public async Task LoadAsync()
    {
        // The previous id is kept so the same invoice can be reselected after the reload; pending
        // is cleared before Filter runs, because Filter does nothing while HasChanges is true.
        var id = selected?.Id; pending = null; selected = null; catalog = Array.Empty<EInvoiceInfo>(); Invoices.Clear(); History.Clear(); loaded = false; ClearDisplay();
        if (company is null || service is null) { return; }
        catalog = await Task.Run(() => service.LoadAsync(company.Id));
        // The current search stays applied. Example: if invoice X was selected and still matches
        // the filter, it is reselected and its history read; if not, nothing is selected.
        loaded = true; Filter(); selected = Invoices.FirstOrDefault(x => x.Id == id); Changed(nameof(SelectedInvoice));
        if (selected is not null) { await ReadSelectedAsync(selected.Id); }
    }
    private void Filter()
    {
        if (HasChanges) { return; }
        filling = true;
        try
        {
            Invoices.Clear();
            // Matches the trimmed search case-insensitively anywhere in the joined fields.
            // Example: "  rech " matches a file name containing "Rechnung"; an empty search
            // matches every entry.
            foreach (var item in catalog.Where(x => $"{x.FileName} {x.Number} {x.Seller} {x.Buyer} {x.Sha256}".Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase))) { Invoices.Add(new(item)); }
        }
        finally { filling = false; }
        if (selected is not null && !Invoices.Any(x => x.Id == selected.Id))
        { selected = null; History.Clear(); ClearDisplay(); Changed(nameof(SelectedInvoice)); }
    }
    private async Task ReadSelectedAsync(Guid id)
    {
        ClearDisplay(); History.Clear();
        try
        {
            var detail = await Task.Run(() => service.ReadAsync(company!.Id, id));
            foreach (var version in detail.History) { History.Add(new(version)); }
            // The newest version is shown; the explicit Display below also covers an empty history
            // by showing nothing.
            SelectedHistory = History.LastOrDefault();
            Display(SelectedHistory?.Info.Assessment);
        }
        catch { ClearDisplay(); History.Clear(); throw; }
    }
    private Task InspectAsync()
    {
        if (!ConfirmDiscard()) { return Task.CompletedTask; }
        // A cancelled file dialog leaves the current state untouched.
        var path = dialogs.OpenInvoice(); if (path is null) { return Task.CompletedTask; }
        // Selection and display are cleared before inspecting; pending is assigned before Display,
        // so HasChanges is already true when the view refreshes.
        return run(async () => { pending = null; selected = null; Changed(nameof(SelectedInvoice)); History.Clear(); ClearDisplay(); Info = ""; pending = await Task.Run(() => service.InspectFileAsync(company!.Id, path)); Display(pending.Assessment); Info = "Prüfung nur im Arbeitsspeicher. Vor Archivierung ausgewählten Mandanten, Empfänger und Absender selbst prüfen. Kein Buchungsvorgang."; }, "Lokale E-Rechnungsprüfung abgeschlossen; Status beachten.");
    }
    private Task ArchiveAsync()
    {
        // Archiving needs explicit confirmation that names the company and the inspection status.
        if (!interaction.Confirm($"Original und vollständigen Prüfstand für {CompanyName} dauerhaft verschlüsselt archivieren?\n{EInvoiceAssessment.Label(pending!.Assessment.Status)}\nEmpfänger, Absender und Inhalt selbst prüfen. Es entsteht keine Buchung."))
        { return Task.CompletedTask; }
        return run(async () =>
        {
            var result = await Task.Run(() => service.ArchiveAsync(company!.Id, pending!));
            // The search is reset so the reloaded list is unfiltered and contains the archived
            // document.
            pending = null; selected = null; ClearDisplay(); search = ""; Changed(nameof(Search));
            // LoadAsync selects nothing here because selected was cleared, so the archived
            // document is selected explicitly by its returned id.
            await LoadAsync(); selected = Invoices.First(x => x.Id == result.DocumentId); Changed(nameof(SelectedInvoice));
            await ReadSelectedAsync(result.DocumentId);
            // An already archived content hash reuses the existing document instead of adding a
            // new check.
            Info = result.AlreadyExists ? "Inhalt bereits archiviert; bestehenden Stand ausgewählt. Neue Prüfung nur über Erneut prüfen speichern." : "Original, strukturierte Ansicht und Prüfbericht atomar verschlüsselt archiviert. Originalexport und ausdrückliche Journalzuordnung sind unter Belege möglich.";
        }, "E-Rechnungsarchivierung abgeschlossen.");
    }
    private Task RevalidateAsync()
    {
        // The item is captured before the dialog, so the id and version sent are those of the
        // selection when the command started.
        var item = selected!;
        if (!interaction.Confirm("Eine zusätzliche lokale Prüfung mit dem derzeit mitgelieferten Regelstand speichern? Frühere Ergebnisse und Original bleiben unverändert."))
        { return Task.CompletedTask; }
        return run(async () =>
        { ClearDisplay(); await Task.Run(() => service.RevalidateAsync(company!.Id, item.Id, item.Version)); await LoadAsync(); Info = "Zusätzlicher unveränderlicher Prüfnachweis gespeichert."; }, "E-Rechnung erneut lokal geprüft.");
    }
}
