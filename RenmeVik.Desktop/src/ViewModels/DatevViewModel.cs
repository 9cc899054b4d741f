/*
 * Drives the DATEV export screen for one selected company: loading saved settings, account
 * mappings and export history, building a preview, writing it as a CSV file, and rewriting a
 * stored export. SetCompany resets state, and LoadAsync fills the fields from the service's last
 * settings. Edits to any setting or mapping mark the model dirty and discard the preview, so an
 * export always matches the current inputs. The filling flag stops these dirty marks while the
 * code fills fields itself. Long-running commands hand their work and a success text to the
 * injected run delegate.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RenmeVik.Application.Datev;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Datev;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DatevViewModel : ObservableObject
{
    private readonly DatevService service;
    private readonly IDatevDialogs dialogs;
    private readonly IUserInteraction interaction;
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private CompanyInfo? company;
    /// <summary>
    /// loaded records that LoadAsync finished for the current company; filling is true while the
    /// code sets properties itself; dirty means there are unsaved user edits.
    /// </summary>
    private bool loaded, filling, dirty;
    private DatevPreview? preview;
    /// <summary>
    /// The dates default to 1 January of this year, the first of this month and today, formatted
    /// dd.MM.yyyy so Date can parse them back.
    /// </summary>
    private string advisor = "", client = "", length = "4";
    private string year = $"01.01.{DateTime.Today.Year}";
    private string from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("dd.MM.yyyy");
    private string until = DateTime.Today.ToString("dd.MM.yyyy");
    private string label = "Buchungsstapel", review = "", info = "";
    private bool confirmed, repeat;
    private DatevExportInfo? selectedExport;
    public DatevViewModel(DatevService service, IDatevDialogs dialogs, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready)
    {
        this.service = service; this.dialogs = dialogs; this.interaction = interaction; this.run = run; this.ready = ready;
        Mappings = []; Rows = []; Exports = [];
        // If the user declines to discard unsaved edits, the command finishes without loading.
        LoadCommand = new UiCommand(() => ConfirmDiscard() ? run(LoadAsync, "DATEV-Daten geladen.") : Task.CompletedTask, Enabled);
        PreviewCommand = new UiCommand(() => run(async () =>
        {
            ClearPreview();
            // The settings are built from the bound fields before the background call, so bad
            // input throws DomainValidationException inside the work given to run.
            var settings = Settings();
            var v = await Task.Run(() => service.PreviewAsync(company!.Id, settings));
            preview = v;
            foreach (var row in preview.Rows) Rows.Add(row);
            Changed(nameof(Summary));
            RefreshCommands();
        }, "DATEV-Vorschau erstellt; noch keine Datei geschrieben."), Enabled);
        // An export needs a current preview; if that preview overlaps earlier exports, the user
        // must also tick RepeatConfirmed.
        ExportCommand = new UiCommand(ExportAsync, () => Enabled() && dialogs is not null && preview is not null && (preview.OverlappingExports.Count == 0 || RepeatConfirmed));
        // Rewriting a stored export is blocked while there are unsaved edits.
        WriteAgainCommand = new UiCommand(WriteAgainAsync, () => Enabled() && dialogs is not null && SelectedExport is not null && !HasChanges);
    }
    private bool Enabled() => service is not null && company is not null && ready();
    public UiCommand LoadCommand { get; }
    public UiCommand PreviewCommand { get; }
    public UiCommand ExportCommand { get; }
    public UiCommand WriteAgainCommand { get; }
    public ObservableCollection<DatevMappingViewModel> Mappings { get; }
    public ObservableCollection<DatevRow> Rows { get; }
    public ObservableCollection<DatevExportInfo> Exports { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant ausgewählt";
    public bool HasChanges => dirty;
    public string Advisor { get => advisor; set => Set(ref advisor, value); }
    public string Client { get => client; set => Set(ref client, value); }
    public string AccountLength { get => length; set => Set(ref length, value); }
    public string YearStart { get => year; set => Set(ref year, value); }
    public string From { get => from; set => Set(ref from, value); }
    public string Until { get => until; set => Set(ref until, value); }
    public string Label { get => label; set => Set(ref label, value); }
    public string ReviewNote { get => review; set => Set(ref review, value); }
    public bool ManualTaxConfirmed { get => confirmed; set => Set(ref confirmed, value); }
    /// <summary>
    /// Commands are refreshed because ExportCommand's enablement depends on this flag.
    /// </summary>
    public bool RepeatConfirmed { get => repeat; set { if (Set(ref repeat, value)) RefreshCommands(); } }
    public string Info { get => info; private set => Set(ref info, value); }
    /// <summary>
    /// For example, 3 rows from 2 journals, one with AutomaticTax set, yield "2 Journale · 3
    /// CSV-Zeilen" and "1 Bruttosätze".
    /// </summary>
    public string Summary => preview is null ? "Keine aktuelle Vorschau. Alle gebuchten Journale des Zeitraums werden geprüft."
        : $"{preview.Rows.Select(x => x.JournalId).Distinct().Count()} Journale · {preview.Rows.Count} CSV-Zeilen · EXTF 700/21/13 · Windows-1252\n{preview.Rows.Count(x => x.AutomaticTax is not null)} Bruttosätze mit DATEV-Steuerautomatik. Übrige Zeilen mit BU 0040. {preview.OverlappingExports.Count} überlappende Exportstände.";
    public DatevExportInfo? SelectedExport { get => selectedExport; set { if (Set(ref selectedExport, value)) { Changed(nameof(ExportDetails)); RefreshCommands(); } } }
    public string ExportDetails => SelectedExport?.Details ?? "Exportstand wählen: vollständige Einstellungen und Schreibhistorie.";
    protected override void Changed(string name = "")
    {
        base.Changed(name);
        // Only these settings properties count as edits, and only when the code is not filling
        // them itself.
        if (!filling && name is nameof(Advisor) or nameof(Client) or nameof(AccountLength) or nameof(YearStart) or nameof(From) or nameof(Until) or nameof(Label) or nameof(ReviewNote) or nameof(ManualTaxConfirmed)) Edit();
    }
    private void Edit() { dirty = true; ClearPreview(); Changed(nameof(HasChanges)); }
    /// <summary>
    /// The repeat confirmation belongs to one preview, so dropping the preview also withdraws it.
    /// </summary>
    private void ClearPreview() { preview = null; Rows.Clear(); repeat = false; Changed(nameof(RepeatConfirmed)); Changed(nameof(Summary)); RefreshCommands(); }
    private void OnMappingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (!filling) Edit(); }
    public void RefreshCommands() { foreach (var c in new[] { LoadCommand, PreviewCommand, ExportCommand, WriteAgainCommand }) c?.Refresh(); }
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte DATEV-Einstellungen und Zielkontozuordnungen verwerfen? Gespeicherte Exportstände bleiben erhalten.");
    public void SetCompany(CompanyInfo? value)
    {
        // Reselecting the same company, including null again, keeps the loaded fields and edits
        // and only drops the preview.
        if (company?.Id == value?.Id) { ClearPreview(); return; }
        company = value; loaded = false; dirty = false; filling = true;
        // Label, account length and the dates keep their previous values here; filling keeps these
        // resets from counting as edits.
        try { Advisor = Client = ReviewNote = ""; ManualTaxConfirmed = false; Mappings.Clear(); Exports.Clear(); SelectedExport = null; Info = ""; }
        finally { filling = false; }
        ClearPreview(); Changed(nameof(CompanyName)); Changed(nameof(HasChanges));
    }
    /// <summary>
    /// Loads only once per company, until SetCompany clears loaded.
    /// </summary>
    public Task EnsureLoadedAsync() => loaded ? Task.CompletedTask : LoadAsync();
    public async Task LoadAsync()
    {
        // Lists are cleared before the null check, so without a company the view shows empty
        // lists.
        ClearPreview(); Mappings.Clear(); Exports.Clear(); SelectedExport = null; loaded = false;
        if (service is null || company is null) return;
        var source = await Task.Run(() => service.LoadAsync(company.Id));
        filling = true;
        try
        {
            var s = source.LastSettings;
            // Without saved settings, the current field values stay as they are.
            if (s is not null)
            {
                Advisor = s.Advisor.ToString(CultureInfo.InvariantCulture);
                Client = s.Client.ToString(CultureInfo.InvariantCulture);
                AccountLength = s.AccountLength.ToString(CultureInfo.InvariantCulture);
                YearStart = s.YearStart.ToString("dd.MM.yyyy");
                From = s.From.ToString("dd.MM.yyyy");
                Until = s.Until.ToString("dd.MM.yyyy");
                Label = s.Label;
                ReviewNote = s.ReviewNote;
                // The manual tax confirmation is never restored and must be given again after each
                // load.
                ManualTaxConfirmed = false;
            }
            // Ordinal ordering compares characters, so account "1000" sorts before "200".
            foreach (var account in source.Source.Accounts.OrderBy(x => x.Number, StringComparer.Ordinal))
            {
                // The target comes from the saved mapping with the same account id, or is empty if
                // none exists.
                var row = new DatevMappingViewModel(account) { Target = s?.Mappings.FirstOrDefault(x => x.AccountId == account.Id)?.Target ?? "" };
                // From now on, editing a mapping marks the model dirty and discards the preview.
                row.PropertyChanged += OnMappingChanged;
                Mappings.Add(row);
            }
            foreach (var export in source.Exports) Exports.Add(export);
            dirty = false; loaded = true;
        }
        finally { filling = false; }
        Changed(nameof(HasChanges)); RefreshCommands();
    }
    /// <summary>
    /// Only mappings with a non-blank target are kept, with surrounding whitespace trimmed.
    /// </summary>
    private DatevSettings Settings() => new(Int(Advisor), Int(Client), Int(AccountLength), Date(YearStart), Date(From), Date(Until), Label, ManualTaxConfirmed, ReviewNote,
        Mappings.Where(x => !string.IsNullOrWhiteSpace(x.Target)).Select(x => new DatevMapping(x.Account.Id, x.Target.Trim())).ToArray());
    private Task ExportAsync()
    {
        if (!interaction.Confirm("Die Vorschau dauerhaft verschlüsselt protokollieren und als unverschlüsselte lokale CSV-Datei speichern? Bitte Zielkonten und Steuerfunktionen vor dem Import abgleichen. Wiederholter Import kann doppelte Buchungen erzeugen.")) return Task.CompletedTask;
        // Cancelling the file dialog ends the command without writing anything.
        var path = dialogs.SaveCsv();
        if (path is null) return Task.CompletedTask;
        // The preview and repeat flag are captured first because ClearPreview inside the work
        // resets both.
        var selected = preview; var again = RepeatConfirmed;
        // dirty is cleared only when the export succeeds, but the history is reloaded even when it
        // fails.
        return run(async () => { Info = ""; ClearPreview(); try { await Task.Run(() => service.ExportAsync(company!.Id, selected!, path, again)); dirty = false; Changed(nameof(HasChanges)); Info = "CSV-Datei geschrieben. DATEV-Zielimport noch ungeprüft. Exportstand ist in der verschlüsselten Sicherung enthalten."; } finally { await ReloadHistoryAsync(); } }, "DATEV-Dateiexport abgeschlossen.");
    }
    private Task WriteAgainAsync()
    {
        if (!interaction.Confirm("Diesen unveränderten Exportstand erneut als Klartext speichern? Der Inhalt ist identisch. Zur Vermeidung doppelter Buchungen nur einmal in DATEV importieren.")) return Task.CompletedTask;
        var path = dialogs.SaveCsv();
        if (path is null) return Task.CompletedTask;
        // The id is captured here because ReloadHistoryAsync later sets SelectedExport to null.
        var id = SelectedExport!.Id;
        return run(async () => { Info = ""; try { await Task.Run(() => service.WriteAgainAsync(company!.Id, id, path)); Info = "Unveränderten Exportstand erneut geschrieben; Zielimport ungeprüft."; } finally { await ReloadHistoryAsync(); } }, "Exportstand lokal gespeichert.");
    }
    /// <summary>
    /// Replaces the export list with the service's current history and clears the selection.
    /// </summary>
    private async Task ReloadHistoryAsync() { Exports.Clear(); SelectedExport = null; var source = await Task.Run(() => service.LoadAsync(company!.Id)); foreach (var export in source.Exports) Exports.Add(export); }
    /// <summary>
    /// NumberStyles.None accepts digits only: "0042" gives 42, while "", " 42", "-1" and values
    /// above int.MaxValue throw.
    /// </summary>
    private static int Int(string value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : throw new DomainValidationException("Berater-/Mandantennummer und Kontenlänge als ganze Ziffern eingeben.");
    /// <summary>
    /// The format must match exactly, so "01.02.2024" parses but "1.2.2024" throws.
    /// </summary>
    private static DateOnly Date(string value) => DateOnly.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : throw new DomainValidationException("Datum als TT.MM.JJJJ eingeben.");
}
