/*
 * Lets the user import a PDF original for each framework (SKR03 or SKR04) through a configuration
 * service, filter its account rows, assign account types to chosen accounts and return a checked
 * preview as the dialog result. The framework selection drives Current. The catalogs cache and the
 * per-framework selections both survive switching frameworks. Every service call goes through
 * RunAsync, which uses the busy flag to allow one operation at a time, disables the controls and
 * turns expected storage errors into a status line. After each change FilterRows rebuilds the grid
 * from catalog and Chosen, and ShowSelection refreshes the detail pane from the selected row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Configuration;
using RenmeVik.Domain.Accounts;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// The SKR03/SKR04 workflow. The user imports one DATEV-published
/// Original PDF per framework, searches its rows and chooses each
/// account's type.
/// </summary>
public partial class StandardChartWindow : Window
{
    /// <summary>
    /// Set only by the internal constructor, so every operation checks it and returns early when
    /// the window was built without one.
    /// </summary>
    private ConfigurationService? service;
    private Guid companyId;
    /// <summary>
    /// The catalog shown for the current framework. It is null while loading or when none is
    /// available, which disables search and the PDF button.
    /// </summary>
    private Skr03Catalog? catalog;
    /// <summary>
    /// Set by RunAsync for the duration of an operation. While it is true, closing is cancelled and
    /// further operations are ignored.
    /// </summary>
    private bool busy;

    // Each framework keeps its own imported original and its own choices.
    private readonly Dictionary<string, Skr03Catalog> catalogs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The keys are the only two values Current can yield, so the Chosen indexer always finds an
    /// entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Skr03Selection>> selections = new(StringComparer.Ordinal)
    {
        ["SKR03"] = new(StringComparer.Ordinal),
        ["SKR04"] = new(StringComparer.Ordinal)
    };

    private static readonly FilePickerFileType PdfFiles = new("DATEV-Original-PDF 2026")
    {
        Patterns = ["*.pdf"]
    };

    /// <summary>
    /// Index 1 means SKR04; every other index, including -1, falls back to SKR03.
    /// </summary>
    private string Current => Framework.SelectedIndex == 1 ? "SKR04" : "SKR03";
    private Dictionary<string, Skr03Selection> Chosen => selections[Current];

    // Public for the AXAML loader.
    public StandardChartWindow()
    {
        InitializeComponent();

        AccountType.ItemsSource = AccountTypeChoice.All;

        // Closing is refused while an operation runs.
        Closing += (_, e) => e.Cancel = busy;

        // Switching frameworks reloads its own original and keeps its choices.
        Framework.SelectedIndex = 0;
    }

    /// <summary>
    /// The first load waits for Opened because SwitchFramework ignores changes while the window is
    /// not yet visible.
    /// </summary>
    internal StandardChartWindow(ConfigurationService service, Guid companyId) : this()
    {
        this.service = service;
        this.companyId = companyId;
        Opened += async (_, _) => await LoadFrameworkAsync();
    }

    private async void SwitchFramework(object? sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes made before the window is shown, such as the one set in the
        // constructor.
        if (IsVisible) await LoadFrameworkAsync();
    }

    // Loads the open framework's import, offering nothing if it has none yet.
    private Task LoadFrameworkAsync() => RunAsync(async () =>
    {
        var service = this.service;
        if (service is null) return;
        var name = Current;
        // Clearing first leaves the grid empty and search disabled while the service call runs.
        SetCatalog(null);
        // The service is asked once per framework; later switches reuse the cached catalog.
        if (!catalogs.TryGetValue(name, out var loaded))
        {
            // Task.Run keeps the service work off the UI thread.
            loaded = await Task.Run(() => service.LoadStandardAsync(name));
            catalogs[name] = loaded;
        }

        SetCatalog(loaded);
    });

    // The user picks the exact PDF from DATEV; nothing is downloaded.
    private async void ImportOriginal(object? sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var service = this.service;
            if (service is null) return;
            var name = Current;

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = name + "-Original auswählen",
                FileTypeFilter = [PdfFiles]
            });
            // Only the first picked file is used. A cancelled picker yields an empty list, which
            // ends the operation here.
            using var file = files.FirstOrDefault();
            if (file is null) return;
            // Files without a local file-system path are refused, and the exception leaves through
            // RunAsync.
            var path = file.TryGetLocalPath()
                ?? throw new ArgumentException("Bitte eine lokale PDF-Datei auswählen.");

            SetStatus($"{name}-Original wird geprüft und eingelesen …");
            Skr03Catalog imported = await Task.Run(() => service.ImportStandardAsync(name, path));
            // Replacing the cache entry makes later switches show the new import; the framework's
            // existing choices are kept.
            catalogs[name] = imported;
            SetCatalog(imported);
            SetStatus(name + "-Original eingelesen.");
        });
    }

    private async void OpenOriginal(object? sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var service = this.service;
            // The button is only enabled while a catalog is loaded, and this check repeats that
            // rule.
            if (service is null || catalog is null) return;
            var name = Current;

            // The catalog row is the proof that an import exists.
            var present = await Task.Run(() => service.LoadStandardAsync(name))
                          ?? throw new FileNotFoundException(
                              "Die importierte Original-PDF fehlt. Bitte erneut auswählen.");

            // A missing path is reported with the same message as a missing catalog row.
            var path = service.StandardOriginalPath(name)
                ?? throw new FileNotFoundException(
                    "Die importierte Original-PDF fehlt. Bitte erneut auswählen.");

            // Handed to the OS, never parsed by this app.
            OpenWithSystem(path);
        });
    }

    private async void OpenSource(object? sender, RoutedEventArgs e) =>
        await RunAsync(() =>
        {
            // Picks the shop article suffix for the current framework.
            var article = Current == "SKR04" ? "04-11175" : "03-11174";
            OpenWithSystem(
                "https://www.datev.de/web/de/shop/produkt-details/kontenrahmen-datev-skr-" + article);
            return Task.CompletedTask;
        });

    // `UseShellExecute` lets the OS pick the application.
    private static void OpenWithSystem(string path)
    {
        // The process handle is disposed at once; the window does not wait for the opened
        // application.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            // Raised when the OS has no application for the path; the original exception is kept
            // as the inner one.
            throw new FileNotFoundException(
                "Für diese Datei oder Adresse ist keine passende Anwendung verfügbar.", ex);
        }
    }

    private void SetCatalog(Skr03Catalog? loaded)
    {
        catalog = loaded;
        // Both are enabled exactly when a catalog is loaded.
        SearchControls.IsEnabled = OpenPdf.IsEnabled = loaded is not null;
        CatalogInfo.Text = loaded is null
            ? "Wähle die unveränderte DATEV-Original-PDF 2026 für " + Current + "."
            : $"{loaded.Framework} {loaded.Year} · {loaded.Accounts.Count:N0} Nummern · " +
              "Kontotypen für die Auswahl festlegen";
        // A new catalog starts with an empty search, the chosen-only filter off and no row
        // selected.
        SearchTerm.Text = null;
        OnlyChosen.IsChecked = false;
        Accounts.SelectedItem = null;
        FilterRows();
    }

    private void Search(object? sender, TextChangedEventArgs e) => FilterRows();
    private void FilterChosen(object? sender, RoutedEventArgs e) => FilterRows();

    // Only rows of the loaded framework are offered.
    private void FilterRows()
    {
        // Handlers can fire while the AXAML is still loading, before the named controls exist.
        if (Accounts is null || Framework is null) return;
        // The selected number is remembered so the selection survives the rebuild of the row list.
        var selected = (Accounts.SelectedItem as StandardChartItem)?.Account.Number;
        var term = SearchTerm.Text?.Trim() ?? "";
        var onlyChosen = OnlyChosen.IsChecked == true;
        var chosen = Chosen;

        // Numbers match ordinally, and names and functions match case-insensitively. For example,
        // "12" matches number "1200". An empty term matches every row.
        var rows = (catalog?.Accounts ?? [])
            .Where(account => (!onlyChosen || chosen.ContainsKey(account.Number)) &&
                              (account.Number.Contains(term, StringComparison.Ordinal) ||
                               account.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                               account.Function.Contains(term, StringComparison.CurrentCultureIgnoreCase)))
            .Select(account => new StandardChartItem(account, chosen.GetValueOrDefault(account.Number)))
            .ToArray();
        Accounts.ItemsSource = rows;
        Accounts.SelectedItem = rows.FirstOrDefault(row => row.Account.Number == selected);

        // For example, "3 Treffer · 1 ausgewählt" when three rows match and one account is chosen.
        SelectionCount.Text = $"{rows.Length:N0} Treffer · {chosen.Count:N0} ausgewählt";
        // A preview needs a loaded catalog and at least one choice.
        PreviewButton.IsEnabled = catalog is not null && chosen.Count > 0;
        ShowSelection();
    }

    private void SelectAccount(object? sender, SelectionChangedEventArgs e) => ShowSelection();

    // The pane serves both jobs: an unchosen account gets a type, a chosen
    // one shows its type and re-chooses or un-chooses it. Reserved accounts
    // get no edit controls; accounts without a name take an own name.
    private void ShowSelection()
    {
        if (AccountDetails is null) return;
        var row = Accounts.SelectedItem as StandardChartItem;
        AccountDetails.IsVisible = row is not null;
        if (row is null) return;
        var account = row.Account;
        SelectedTitle.Text = row.AccountLabel;
        EditSelection.IsVisible = !account.Reserved;
        var functionNote = string.IsNullOrWhiteSpace(account.Function)
            ? "" : " · Funktion " + account.Function;
        SelectedInfo.Text = account.Reserved
            ? "Reserviert für DATEV"
            : $"Original-PDF · Seite {account.Page}{functionNote}";
        // A row without a choice matches no entry here, which clears the type box.
        AccountType.SelectedItem = AccountTypeChoice.All.FirstOrDefault(choice => choice.Value == row.Choice?.Type);
        // The own-name field is offered only for accounts whose name is empty.
        OwnNamePane.IsVisible = account.Name.Length == 0;
        OwnName.Text = row.Choice?.OwnName;
        AddSelection.Content = row.Choice is null ? "In Auswahl aufnehmen" : "Auswahl aktualisieren";
        RemoveSelection.IsVisible = row.Choice is not null;
    }

    private void ChooseAccount(object? sender, RoutedEventArgs e)
    {
        // Reserved accounts are refused here as well, not only by hiding their controls.
        if (Accounts.SelectedItem is not StandardChartItem { Account: { Reserved: false } account }) return;

        if (AccountType.SelectedItem is not AccountTypeChoice type)
        {
            SetStatus("Bitte den Kontotyp für " + account.Number + " wählen.");
            AccountType.Focus();
            return;
        }

        // An own name is stored only for unnamed accounts. It is trimmed ("  Kasse  " becomes
        // "Kasse") and refused if it is empty or contains control characters.
        var ownName = account.Name.Length == 0 ? OwnName.Text?.Trim() : null;
        if (account.Name.Length == 0 && (ownName is not { Length: > 0 } ||
                                         ownName.Any(char.IsControl)))
        {
            SetStatus("Bitte eine Bezeichnung für " + account.Number + " eingeben.");
            OwnName.Focus();
            return;
        }

        // Choosing an account again overwrites its earlier type and name.
        Chosen[account.Number] = new Skr03Selection(account.Number, type.Value, ownName);
        SetStatus(null);
        FilterRows();
    }

    private void UnchooseAccount(object? sender, RoutedEventArgs e)
    {
        if (Accounts.SelectedItem is not StandardChartItem row) return;
        Chosen.Remove(row.Account.Number);
        FilterRows();
    }

    private async void Preview(object? sender, RoutedEventArgs e)
    {
        // The result is kept outside RunAsync so that Close runs after busy is cleared; otherwise
        // the Closing handler would cancel it.
        ChartImportPreview? result = null;
        await RunAsync(async () =>
        {
            var service = this.service;
            var catalog = this.catalog;
            if (service is null || catalog is null) return;
            // The array is a snapshot, so the background task does not read the dictionary while
            // the UI changes it.
            var choices = Chosen.Values.ToArray();
            SetStatus("Auswahl wird für den Mandanten geprüft …");
            result = await Task.Run(() => service.PreviewSkr03Async(companyId, catalog, choices));
        });
        if (result is not null) Close(result);
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Calls made while another operation runs are dropped, not queued.
        if (busy) return;
        busy = true;
        SetStatus(null);
        Controls.IsEnabled = false;
        // Only exceptions that LocalStorageErrors accepts become a status message; any others
        // propagate out of RunAsync.
        try { await action(); }
        catch (Exception ex) when (LocalStorageErrors.IsExpected(ex))
        {
            SetStatus(LocalStorageErrors.Describe(ex));
        }
        finally
        {
            // Runs on success and on error, so the controls are never left disabled.
            Controls.IsEnabled = true;
            busy = false;
        }
    }

    private void SetStatus(string? message)
    {
        Status.Text = message;
        Status.IsVisible = message is not null;
    }

    /// <summary>
    /// Closes without a result, unlike Preview.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
