/*
 * View model for a screen that manages pairings of data files and keys stored for the current
 * Windows account. Commands read paths and names from bound properties. Each command that changes
 * stored data passes through OperationAsync, which runs the service call on a worker thread inside
 * the injected run wrapper, reloads the whole listing, restores the selection by file path and
 * composes the status text. Every input setter re-evaluates all commands through RefreshCommands.
 */
using System.Collections.ObjectModel;
using RenmeVik.Application.DataFiles;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Read-only wrapper that turns a ledger key entry into display strings for one list row.
/// </summary>
public sealed record KeyCatalogRow(LedgerKeyEntry Entry)
{
    public string Name => Entry.DisplayName;
    public string File => Entry.LedgerPath;
    public string Fingerprint => Entry.Fingerprint;
    /// <summary>
    /// The stored UTC time is shown in local time, day first, for example 05.03.2024 14:07.
    /// </summary>
    public string Verified => Entry.VerifiedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string Status => Entry.FileExists ? "Datei vorhanden" : "Datei fehlt / verschoben";
}

public sealed class KeyCatalogViewModel : ObservableObject
{
    private readonly KeyCatalogService service;
    /// <summary>
    /// Wraps each operation. OperationAsync passes its success message as the second argument.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// Invoked at the end of each completed listing refresh.
    /// </summary>
    private readonly Action changed;
    private KeyCatalogRow? selected;
    private string ledgerPath = "";
    private string keyFile = "";
    private string displayName = "";
    private string rename = "";
    private string status = "Liste laden, um die auf diesem PC verwalteten Zuordnungen anzuzeigen.";

    public KeyCatalogViewModel(KeyCatalogService service, IDataFileDialogs dialogs, IUserInteraction interaction,
                              Func<Func<Task>, string, Task> run, Func<bool> ready, Action changed)
    {
        this.service = service; this.run = run; this.changed = changed;
        // Does nothing itself, because the reload inside OperationAsync does the loading. The task
        // is kept in Loading so callers can await it.
        LoadCommand = new UiCommand(() => Loading = OperationAsync(() => Task.CompletedTask, "Schlüsselübersicht geladen."), ready);
        ChooseFileCommand = new UiCommand(() =>
        {
            var p = dialogs.OpenLedger();
            // Choosing a file also replaces the display name with the file name without extension,
            // so C:\Daten\haus.ledger gives haus.
            if (p is not null) { LedgerPath = p; DisplayName = Path.GetFileNameWithoutExtension(p); }
            return Task.CompletedTask;
        }, ready);
        ChooseKeyCommand = new UiCommand(() => { var p = dialogs.OpenKey(); if (p is not null) KeyFile = p; return Task.CompletedTask; }, ready);
        ImportCommand = new UiCommand(async () =>
        {
            // Inputs are captured first, so edits made while the import runs cannot change what is
            // imported.
            var path = LedgerPath; var key = KeyFile; var name = DisplayName;
            await OperationAsync(async () =>
            {
                await Task.Run(() => service.ImportAsync(path, key, name));
                // Reached only if ImportAsync completes, so a failed import leaves the key path in
                // place for another try.
                KeyFile = "";
            }, "Datei-Schlüssel-Paar vollständig geprüft und für dieses Windows-Konto hinterlegt.");
        }, () => ready() && LedgerPath.Length > 0 && KeyFile.Length > 0 && ValidName(DisplayName));
        AdoptCommand = new UiCommand(() =>
        {
            var path = LedgerPath; var name = DisplayName;
            return OperationAsync(() => Task.Run(() => service.AdoptAsync(path, name)),
                "Vorhandenen hinterlegten Schlüssel geprüft und in die Übersicht aufgenommen.");
        }, () => ready() && LedgerPath.Length > 0 && ValidName(DisplayName));
        VerifyCommand = new UiCommand(() =>
        {
            // Relies on the predicate below, which disables the command when nothing is selected.
            var path = Selected!.File;
            return OperationAsync(() => Task.Run(() => service.VerifyAsync(path)),
                "Ausgewählte Datei mit hinterlegtem Schlüssel erneut vollständig geprüft.");
        }, () => ready() && Selected is not null);
        RenameCommand = new UiCommand(() =>
        {
            var path = Selected!.File; var name = Rename;
            return OperationAsync(() => Task.Run(() => service.RenameAsync(path, name)),
                "Anzeigename gespeichert; der Prüfzeitpunkt bleibt unverändert.");
        }, () => ready() && Selected is not null && ValidName(Rename));
        ForgetCommand = new UiCommand(async () =>
        {
            var path = Selected!.File;
            // If the user declines, the method returns before any operation, so the list and
            // status stay unchanged.
            if (!interaction.Confirm("Nur den auf diesem Windows-Konto hinterlegten Schlüssel samt Zuordnung entfernen?\n\n" + path +
                "\n\nDatendatei und portable Schlüsseldatei bleiben erhalten. Zum erneuten Öffnen wird die passende portable Schlüsseldatei benötigt. Diese vorher sicher aufbewahren.")) return;
            await OperationAsync(() => Task.Run(() => service.ForgetAsync(path)),
                "Lokale Schlüsselablage entfernt. Datendatei und portable Schlüsseldatei bleiben erhalten.");
        }, () => ready() && Selected is not null);
    }

    public ObservableCollection<KeyCatalogRow> Entries { get; } = new();
    public Task Loading { get; private set; } = Task.CompletedTask;
    public string LedgerPath { get => ledgerPath; set { if (Set(ref ledgerPath, value)) RefreshCommands(); } }
    public string KeyFile { get => keyFile; set { if (Set(ref keyFile, value)) RefreshCommands(); } }
    public string DisplayName { get => displayName; set { if (Set(ref displayName, value)) RefreshCommands(); } }
    public string Rename { get => rename; set { if (Set(ref rename, value)) RefreshCommands(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    /// <summary>
    /// Selecting a row copies its name into Rename. Clearing the selection empties it.
    /// </summary>
    public KeyCatalogRow? Selected { get => selected; set { if (Set(ref selected, value)) { Rename = value?.Name ?? ""; RefreshCommands(); } } }
    public UiCommand LoadCommand { get; }
    public UiCommand ChooseFileCommand { get; }
    public UiCommand ChooseKeyCommand { get; }
    public UiCommand ImportCommand { get; }
    public UiCommand AdoptCommand { get; }
    public UiCommand VerifyCommand { get; }
    public UiCommand RenameCommand { get; }
    public UiCommand ForgetCommand { get; }

    /// <summary>
    /// The trimmed length must be 1 to 100, and control characters are checked in the untrimmed
    /// text. So "   " fails, and "Haus\n" also fails even though it trims to "Haus".
    /// </summary>
    private static bool ValidName(string name) => name.Trim().Length is > 0 and <= 100 && !name.Any(char.IsControl);

    private Task OperationAsync(Func<Task> action, string message) => run(async () =>
    {
        // Cleared first so that a failed operation does not leave an older success message on
        // screen.
        Status = "";
        await action();
        // Rows are rebuilt as new objects, so the selection is restored by matching File. If that
        // file is no longer listed, Selected becomes null.
        var path = Selected?.File;
        var listing = await Task.Run(() => service.ListAsync());
        Entries.Clear(); foreach (var e in listing.Entries) Entries.Add(new KeyCatalogRow(e));
        Selected = Entries.FirstOrDefault(x => x.File == path);
        // Legacy entries add a hint line, for example 2 entries append "2 bisherige Ablage(n)…".
        Status = message + (listing.LegacyEntries > 0
            ? $"\n{listing.LegacyEntries} bisherige Ablage(n) ohne Dateiliste vorhanden. Datei wählen und „Vorhandene Ablage zuordnen“ verwenden. Die alte Ablage bleibt bis dahin unverändert nutzbar."
            : "");
        // The note about damaged entries is appended after any legacy hint.
        if (listing.DamagedEntries > 0) Status += $"\n{listing.DamagedEntries} nicht lesbare oder ungültige Einträge werden nicht angezeigt. Diese Ablagen bleiben unverändert; zum Öffnen gegebenenfalls die passende portable Schlüsseldatei ausdrücklich wählen.";
        changed();
    }, message);
    /// <summary>
    /// The null-conditional calls skip any command that has not been assigned yet.
    /// </summary>
    public void RefreshCommands()
    {
        LoadCommand?.Refresh(); ChooseFileCommand?.Refresh(); ChooseKeyCommand?.Refresh(); ImportCommand?.Refresh();
        AdoptCommand?.Refresh(); VerifyCommand?.Refresh(); RenameCommand?.Refresh(); ForgetCommand?.Refresh();
    }
}
