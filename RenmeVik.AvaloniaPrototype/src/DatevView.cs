/*
 * Lets the user set up a DATEV booking batch for the selected company, preview it, save it as a
 * local CSV and write out stored exports again. SetWorkspace marks the view stale, and
 * ActivateAsync then loads the catalog, fills the settings and builds one mapping row per account.
 * Any edit clears the preview, so Export only works on a batch that Prepare checked after the last
 * change. Every button handler goes through RunAsync, which calls the delegate given to
 * SetActions, so SetActions must be called before any button is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using RenmeVik.Application.Datev;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Datev;
using RenmeVik.Infrastructure.Datev;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class DatevView : UserControl
{
    private LocalLedgerDatabase? database;
    private CompanyInfo? selectedCompany;
    private Func<Func<Task>, Task>? run;
    private DatevService? service;
    /// <summary>
    /// Company id taken when activation succeeds; preview, export and history reloads use it rather
    /// than selectedCompany.
    /// </summary>
    private Guid company;
    /// <summary>
    /// Result of the last successful Prepare; while it is null the export button stays disabled.
    /// </summary>
    private DatevPreview? preview;
    private DatevMappingInput[] mappings = [];
    private bool needsRefresh;
    private DatevExportInfo? Selected => (History.SelectedItem as FormChoice<DatevExportInfo>)?.Value;

    public DatevView()
    {
        InitializeComponent();
    }

    internal void SetActions(Func<Func<Task>, Task> run) => this.run = run;

    /// <summary>
    /// Always marks the view stale and drops the preview, even for the same database and company.
    /// Only a new database instance or company id discards the service and mapping rows and hides
    /// the editor.
    /// </summary>
    internal void SetWorkspace(LocalLedgerDatabase? db, CompanyInfo? selection)
    {
        needsRefresh = true;
        Invalidate();
        if (ReferenceEquals(database, db) && selectedCompany?.Id == selection?.Id) return;
        database = db;
        selectedCompany = selection;
        service = null;
        mappings = [];
        Editor.IsVisible = Actions.IsVisible = false;
        Heading.Text = selection?.Name ?? "Bitte einen Mandanten auswählen.";
        Status.Text = "";
    }

    internal async Task ActivateAsync()
    {
        if (!needsRefresh || database is not { } db || selectedCompany is not { } selection) return;
        // The existing service is reused, so a new one is built only after the workspace changed.
        var current = service ?? new DatevService(new SqliteDatevStore(db, "MelteVio Avalonia"),
            new LocalDatevFiles());
        var catalog = await Task.Run(() => current.LoadAsync(selection.Id));
        var latest = catalog.LastSettings;
        // A null service means this is the first load for this workspace, so the saved settings or
        // defaults go into the fields; on later activations the user's typed values stay.
        if (service is null)
        {
            FillSettings(latest);
            Editor.SelectedIndex = 0;
        }
        // A row's current target wins, even an empty one the user cleared; only accounts with no
        // row fall back to the last saved mapping, then to an empty string.
        var targets = mappings.ToDictionary(row => row.Account.Id, row => row.Target);
        mappings = catalog.Source.Accounts.OrderBy(account => account.Number, StringComparer.Ordinal)
            .Select(account => new DatevMappingInput(account, targets.GetValueOrDefault(account.Id)
                    ?? latest?.Mappings.FirstOrDefault(mapping => mapping.AccountId == account.Id)?.Target ?? "",
                Invalidate))
            .ToArray();
        FilterAccounts();
        LoadHistory(catalog.Exports, Selected?.Id);
        // Set only after loading succeeded, so a failed load leaves it null and the next
        // activation fills the settings again.
        service = current;
        company = selection.Id;
        needsRefresh = false;
        Editor.IsVisible = Actions.IsVisible = true;
    }

    private void FillSettings(DatevSettings? latest)
    {
        // Defaults when nothing is saved: account length 4, year start on 1 January, From on the
        // first of the current month, Until today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        Advisor.Text = latest?.Advisor.ToString(CultureInfo.InvariantCulture);
        Client.Text = latest?.Client.ToString(CultureInfo.InvariantCulture);
        AccountLength.Text = (latest?.AccountLength ?? 4).ToString(CultureInfo.InvariantCulture);
        YearStart.Text = Date(latest?.YearStart ?? new DateOnly(today.Year, 1, 1));
        From.Text = Date(latest?.From ?? new DateOnly(today.Year, today.Month, 1));
        Until.Text = Date(latest?.Until ?? today);
        Label.Text = latest?.Label ?? "Buchungsstapel";
        Note.Text = latest?.ReviewNote;
        AccountSearch.Text = null;
        ManualTax.IsChecked = false;
    }

    private void Invalidate()
    {
        preview = null;
        // Mapping rows and change handlers call this too, and the named controls can still be null
        // while the XAML loads. The preview is therefore dropped first and the UI reset is
        // skipped.
        if (Rows is null || Summary is null || Repeat is null || ExportButton is null) return;
        Rows.ItemsSource = null;
        Summary.Text = "Stapel zuerst prüfen.";
        Repeat.IsChecked = false;
        Repeat.IsVisible = false;
        ExportButton.IsEnabled = false;
    }

    private void Change(object? sender, RoutedEventArgs args) => Invalidate();

    private void ChangeRepeat(object? sender, RoutedEventArgs args) => UpdateExportButton();

    private void UpdateExportButton()
    {
        // Enabled only with a preview that has no overlapping exports, or whose overlap the user
        // approved with Repeat.
        if (ExportButton is not null)
            ExportButton.IsEnabled = preview is { } current
                                     && (current.OverlappingExports.Count == 0 || Repeat.IsChecked == true);
    }

    private void FilterAccounts(object? sender, TextChangedEventArgs args) => FilterAccounts();

    private void FilterAccounts()
    {
        if (MappingList is null) return;
        // An empty search matches every row, because Contains with an empty string is true.
        var search = AccountSearch.Text?.Trim() ?? "";
        MappingList.ItemsSource = mappings.Where(row =>
            row.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToArray();
    }

    private async void Prepare(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async () =>
        {
            if (service is not { } current) return;
            // Cleared before parsing, so a validation error leaves no stale preview that could
            // still be exported. Rows with a blank target are left out and targets are trimmed.
            Invalidate();
            var settings = new DatevSettings(
                Number(Advisor.Text),
                Number(Client.Text),
                Number(AccountLength.Text),
                LedgerOperationWindow.RequiredDate(YearStart.Text, "Geschäftsjahresbeginn"),
                LedgerOperationWindow.RequiredDate(From.Text, "Von"),
                LedgerOperationWindow.RequiredDate(Until.Text, "Bis"),
                Label.Text?.Trim() ?? "", ManualTax.IsChecked == true, Note.Text?.Trim() ?? "",
                mappings.Where(row => !string.IsNullOrWhiteSpace(row.Target))
                    .Select(row => new DatevMapping(row.Account.Id, row.Target.Trim())).ToArray());
            var prepared = await Task.Run(() => current.PreviewAsync(company, settings));
            preview = prepared;
            Summary.Text =
                $"{prepared.Rows.Select(row => row.JournalId).Distinct().Count()} Journale · {prepared.Rows.Count} Zeilen · {prepared.OverlappingExports.Count} überlappende Exportstände";
            Rows.ItemsSource = prepared.Rows.Select(row =>
                $"{Date(row.Date)} · {row.Number} · {row.Account} an {row.CounterAccount} · {row.Amount:N2} EUR · " +
                $"{(row.AutomaticTax is { } tax ? $"brutto, DATEV-Steuerautomatik {tax.RateBasisPoints / 100m:0.##} % auf {tax.Target} · " : "BU 40 · ")}" +
                $"{(row.GeneralReversal ? "Generalumkehr · " : "")}{row.Text}").ToArray();
            Repeat.IsVisible = prepared.OverlappingExports.Count > 0;
            Editor.SelectedItem = PreviewTab;
            Status.Text = "Vorschau erstellt.";
        });
    }

    private async void Export(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async () =>
        {
            if (service is not { } current || preview is not { } prepared
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            var again = Repeat.IsChecked == true;
            // Checks again on the service side of the button state, in case Repeat changed while
            // the handler was running.
            if (prepared.OverlappingExports.Count > 0 && !again)
                throw new DomainValidationException(
                    "Den überlappenden Zeitraum ausdrücklich zur Wiederholung freigeben.");
            var confirmed = await new ConfirmActionWindow("DATEV-Stapel speichern",
                "Der geprüfte Stand wird verschlüsselt protokolliert und als lokale Klartextdatei gespeichert. " +
                "Zielkonten und Steuerfunktionen vor dem Import abgleichen.", "CSV speichern").ShowDialog<bool>(owner);
            if (!confirmed) return;
            var path = await LocalExportPicker.PickAsync(owner.StorageProvider,
                "Unverschlüsselten DATEV-Stapel speichern", "EXTF_Buchungsstapel.csv");
            if (path is null) return;
            // The preview is cleared before writing, so the same checked batch cannot be saved
            // twice without another Prepare.
            Invalidate();
            Guid? id = null;
            try
            {
                id = await Task.Run(() => current.ExportAsync(company, prepared, path, again));
                Status.Text = "DATEV-Datei lokal gespeichert. Zielimport ungeprüft.";
            }
            finally
            {
                // Runs even when the export fails; id then stays null, no entry matches it, and
                // the newest export is selected.
                LoadHistory((await Task.Run(() => current.LoadAsync(company))).Exports, id);
                Editor.SelectedItem = HistoryTab;
            }
        });
    }

    /// <summary>
    /// Writes the stored bytes of the selected history entry to a new file and leaves the current
    /// preview alone.
    /// </summary>
    private async void WriteAgain(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async () =>
        {
            if (service is not { } current || Selected is not { } selected
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            var confirmed = await new ConfirmActionWindow("DATEV-Kopie speichern",
                "Die gespeicherten Originalbytes werden erneut als Klartext ausgegeben. Bei erneutem Import können doppelte Buchungen entstehen.",
                "Kopie speichern").ShowDialog<bool>(owner);
            if (!confirmed) return;
            var path = await LocalExportPicker.PickAsync(owner.StorageProvider,
                "Gespeicherten DATEV-Stapel ausgeben", "EXTF_Buchungsstapel.csv");
            if (path is null) return;
            try
            {
                await Task.Run(() => current.WriteAgainAsync(company, selected.Id, path));
                Status.Text = "Unveränderte Exportkopie gespeichert.";
            }
            finally
            {
                LoadHistory((await Task.Run(() => current.LoadAsync(company))).Exports, selected.Id);
            }
        });
    }

    private void LoadHistory(IReadOnlyList<DatevExportInfo> exports, Guid? selected = null)
    {
        // Newest first. The requested id is reselected if present, otherwise the first entry; an
        // empty list leaves nothing selected.
        var choices = exports.OrderByDescending(item => item.Timestamp).Select(item =>
            new FormChoice<DatevExportInfo>(item,
                $"{item.Label} · {Date(item.From)} bis {Date(item.Until)} · {item.RowCount} Zeilen · {item.Status}"))
            .ToArray();
        History.ItemsSource = choices;
        History.SelectedItem
            = choices.FirstOrDefault(item => item.Value.Id == selected) ?? choices.FirstOrDefault();
    }

    private void SelectExport(object? sender, SelectionChangedEventArgs args)
    {
        // WriteAgainButton can be null while the XAML loads, so this guards against events that
        // fire early.
        if (WriteAgainButton is null) return;
        Details.Text = Selected is null ? "" : $"SHA-256 {Selected.Sha256}\n{Selected.Details}";
        WriteAgainButton.IsEnabled = Selected is not null;
    }

    /// <summary>
    /// Only errors that LocalStorageErrors treats as expected are shown in Status; any other
    /// exception goes on to the host's run delegate. The export button is recalculated in every
    /// case.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        await run!(async () =>
        {
            Status.Text = "";
            try
            {
                await action();
            }
            catch (Exception failure) when (LocalStorageErrors.IsExpected(failure))
            {
                Status.Text = LocalStorageErrors.Describe(failure);
            }
            finally
            {
                UpdateExportButton();
            }
        });
    }

    /// <summary>
    /// Formats dates as day.month.year using the culture held in Program.German.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", Program.German);

    /// <summary>
    /// NumberStyles.None accepts digits only, so null, empty, spaced, signed or overflowing input
    /// such as " 12" or "-1" raises the validation error.
    /// </summary>
    private static int Number(string? text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var result)
            ? result
            : throw new DomainValidationException(
                "Beraternummer, Mandantennummer und Kontenlänge als ganze Ziffern eingeben.");
}
