/*
 * Shows the ledger entries held in a KeyCatalogService's desktop keyring and lets the user import
 * a ledger file with its key file, rename, verify or forget an entry, or, when opened for
 * selection, return the chosen ledger path as the dialog result. Every button handler runs its
 * work through RunAsync, which shares the busy flag with the Closing handler, so only one
 * operation runs at a time and the window cannot close during it. Handlers that change the catalog
 * finish by calling RefreshListAsync, which reloads the list and reselects the affected path.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class KeyCatalogWindow : Window
{
    /// <summary>
    /// RunAsync compares Status.Text with this constant when it finishes, so the busy text is
    /// cleared only if the action never replaced it.
    /// </summary>
    const string BusyMessage = "Desktop-Schlüsselbund wird abgefragt …";
    KeyCatalogService? catalog;
    bool busy;

    LedgerKeyEntry? Selected => Entries.SelectedItem as LedgerKeyEntry;

    public KeyCatalogWindow()
    {
        InitializeComponent();
        // Cancelling the close while busy keeps the window open until RunAsync's finally block
        // resets the flag.
        Closing += (_, args) => args.Cancel = busy;
    }

    /// <summary>
    /// The parameterless constructor leaves catalog null, and every handler then returns early.
    /// allowSelection only controls whether the Use button is shown.
    /// </summary>
    internal KeyCatalogWindow(KeyCatalogService catalog, bool allowSelection) : this()
    {
        this.catalog = catalog;
        UseButton.IsVisible = allowSelection;
        // The list loads once the window opens, through RunAsync, so load errors become status
        // text.
        Opened += async (_, _) => await RunAsync(() => RefreshListAsync());
    }

    async void ChooseLedger(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var selected = await ChooseAsync("Buchhaltungsdatei", "*.ledger");
        if (selected is null) return;
        ImportLedger.Text = selected;
        // The name is filled from the file name only if the user left it blank. For example,
        // "C:\Daten\Firma.ledger" gives "Firma".
        if (string.IsNullOrWhiteSpace(ImportName.Text))
            ImportName.Text = System.IO.Path.GetFileNameWithoutExtension(selected);
    });

    async void ChooseKey(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var selected = await ChooseAsync("Schlüsseldatei", "*.ledgerkey");
        if (selected is not null) ImportKey.Text = selected;
    });

    async Task<string?> ChooseAsync(string title, string pattern)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = title + " auswählen",
            FileTypeFilter = [new(title) { Patterns = [pattern] }]
        });
        // Only the first picked file is used, and a cancelled picker yields no file and so null. A
        // file without a local path throws, and the exception propagates to RunAsync.
        using var file = files.FirstOrDefault();
        return file is not null
            ? file.TryGetLocalPath() ?? throw new ArgumentException("Bitte eine lokale Datei auswählen.")
            : null;
    }

    async void Import(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (catalog is null) return;
        var ledger = ImportLedger.Text?.Trim() ?? "";
        var key = ImportKey.Text?.Trim() ?? "";
        var name = ImportName.Text ?? "";
        Status.Text = "Buchhaltungsdatei und Schlüssel werden geprüft …";
        // The import runs on the thread pool. If it throws, the remaining steps are skipped, so
        // the key path is cleared only after a successful import.
        await Task.Run(() => catalog.ImportAsync(ledger, key, name));
        ImportKey.Text = null;
        await RefreshListAsync("Zuordnung geprüft und im Schlüsselbund gespeichert.", ledger);
    });

    async void Rename(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The pattern captures catalog and selection into locals, so later awaits use the values
        // read at the start.
        if (catalog is not { } current || Selected is not { } entry) return;
        await current.RenameAsync(entry.LedgerPath, DisplayName.Text ?? "");
        await RefreshListAsync("Anzeigename gespeichert.", entry.LedgerPath);
    });

    async void Verify(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The FileExists check matches the enabled state that SelectEntry gives VerifyButton.
        if (catalog is not { } current || Selected is not { FileExists: true } entry) return;
        Status.Text = "Datei und Schlüssel werden geprüft …";
        await Task.Run(() => current.VerifyAsync(entry.LedgerPath));
        await RefreshListAsync("Datei und Schlüssel geprüft.", entry.LedgerPath);
    });

    async void Forget(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (catalog is not { } current || Selected is not { } entry) return;
        var confirmed = await new ConfirmActionWindow(
            "Schlüsselzuordnung entfernen",
            $"Soll der Eintrag „{entry.DisplayName}“ aus dem Desktop-Schlüsselbund entfernt werden? Zum erneuten Öffnen brauchst du die portable Schlüsseldatei.",
            "Zuordnung entfernen").ShowDialog<bool>(this);
        if (!confirmed) return;
        await current.ForgetAsync(entry.LedgerPath);
        // No selectedPath is passed because the entry is gone, so the first remaining entry
        // becomes selected.
        await RefreshListAsync("Zuordnung aus dem Desktop-Schlüsselbund entfernt.");
    });

    async void Refresh(object? sender, RoutedEventArgs e)
        => await RunAsync(() => RefreshListAsync(selectedPath: Selected?.LedgerPath));

    async Task RefreshListAsync(string? message = null, string? selectedPath = null)
    {
        if (catalog is null) return;
        LedgerKeyListing listing;
        try { listing = await catalog.ListAsync(); }
        catch
        {
            // The list is emptied before rethrowing, so stale entries are not shown next to the
            // error status.
            Entries.ItemsSource = null;
            throw;
        }
        Entries.ItemsSource = listing.Entries;
        // The entry with a matching path is selected, otherwise the first entry, or nothing when
        // the list is empty.
        Entries.SelectedItem = listing.Entries.FirstOrDefault(entry => entry.LedgerPath == selectedPath)
                               ?? listing.Entries.FirstOrDefault();
        // An explicit message wins over the empty-list text, and the damaged-entry count is
        // appended in either case.
        Status.Text = message ?? (listing.Entries.Count == 0 ? "Keine GDesk-Schlüssel hinterlegt." : "");
        if (listing.DamagedEntries > 0)
            Status.Text += $" {listing.DamagedEntries} ungültige oder mehrdeutige Einträge im Schlüsselbund.";
    }

    void SelectEntry(object? sender, SelectionChangedEventArgs e)
    {
        var entry = Selected;
        Details.IsVisible = entry is not null;
        UseButton.IsEnabled = VerifyButton.IsEnabled = entry?.FileExists ?? false;
        if (entry is null) return;
        FileStatus.Text = entry.FileExists ? "Datei vorhanden" : "Datei fehlt oder wurde verschoben";
        LastCheck.Text = $"Geprüft am {entry.VerifiedUtc.ToLocalTime():dd.MM.yyyy HH:mm}";
        DisplayName.Text = entry.DisplayName;
    }

    async Task RunAsync(Func<Task> action)
    {
        // A call made while another is running is dropped, not queued.
        if (busy) return;
        busy = true;
        ContentPane.IsEnabled = false;
        Status.Text = BusyMessage;
        // Only exceptions that LocalStorageErrors.IsExpected accepts become status text. Others
        // leave the async void handler unhandled.
        try { await action(); }
        catch (Exception ex) when (LocalStorageErrors.IsExpected(ex))
        { Status.Text = LocalStorageErrors.Describe(ex); }
        finally
        {
            ContentPane.IsEnabled = true;
            busy = false;
            if (Status.Text == BusyMessage) Status.Text = "";
        }
    }

    void UseEntry(object? sender, RoutedEventArgs e)
    {
        // The ledger path becomes the dialog result, and only for an entry whose file exists.
        if (Selected is { FileExists: true } entry) Close(entry.LedgerPath);
    }

    void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
