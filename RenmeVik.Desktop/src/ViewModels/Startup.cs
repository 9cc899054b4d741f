/*
 * Drives the startup dialog that decides how a ledger file is opened: open an existing file,
 * create a new one, or convert a legacy database. The user sets Mode, the paths and the protection
 * options through bound properties, and the browse commands fill the paths from file dialogs.
 * OpenCommand stays disabled until the paths that the mode requires are present. OpenAsync then
 * bundles the state into a LedgerOpenRequest and runs the open on a worker thread. On success it
 * stores OpenedSession and invokes Completed, and every property notification refreshes all four
 * commands through the Changed override.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenmeVik.Application.DataFiles;
using RenmeVik.Desktop.Services;
namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Pairs a mode with the label shown for it in the mode selector.
/// </summary>
public sealed record LedgerModeChoice(LedgerOpenMode Mode, string Label);
public sealed class StartupViewModel : ObservableObject
{
    private readonly ILocalLedgerFiles files;
    private readonly IDataFileDialogs dialogs;
    private readonly IUserInteraction interaction;

    public IReadOnlyList<LedgerModeChoice> Modes { get; } = [
        new(LedgerOpenMode.OpenExisting, "Vorhandene .ledger-Datei öffnen"),
        new(LedgerOpenMode.CreateNew, "Neue Datei anlegen"),
        new(LedgerOpenMode.ConvertLegacyDatabase, "Bisherige .db-Datei verschlüsselt übernehmen")];

    private string ledgerPath;
    private string legacyPath;
    private string keyFilePath = "";
    private LedgerOpenMode mode;
    /// <summary>
    /// encrypt holds the user's choice only while Mode is CreateNew; EncryptFile reports true in
    /// every other mode.
    /// </summary>
    private bool busy, remember, encrypt = true;
    private string error = "";

    public StartupViewModel(ILocalLedgerFiles files, IDataFileDialogs dialogs,
        IUserInteraction interaction, string ledgerPath,
        LedgerOpenMode mode, string legacyPath = "", string keyFilePath = "")
    {
        this.files = files; this.dialogs = dialogs; this.interaction = interaction;
        this.ledgerPath = ledgerPath; this.mode = mode; this.legacyPath = legacyPath; this.keyFilePath = keyFilePath;
        // In OpenExisting mode the dialog picks an existing file; in the other modes it asks for a
        // save location with a proposed file name. A cancelled dialog returns null and leaves the
        // path untouched.
        BrowseLedgerCommand = new(() =>
        {
            string? path = Mode == LedgerOpenMode.OpenExisting ? dialogs.OpenLedger() : dialogs.SaveLedger("Buchhaltung.ledger");
            if (path != null) LedgerPath = path;
            return Task.CompletedTask;
        }, () => !IsBusy);
        BrowseKeyCommand = new(() =>
        {
            string? path = Mode == LedgerOpenMode.OpenExisting ? dialogs.OpenKey() : dialogs.SaveKey();
            if (path != null) KeyFilePath = path;
            return Task.CompletedTask;
        }, () => !IsBusy);
        BrowseLegacyCommand = new(() =>
        {
            string? path = dialogs.OpenLegacy();
            if (path != null) LegacyPath = path;
            return Task.CompletedTask;
        }, () => !IsBusy && IsLegacy);
        // Open needs a non-blank ledger path, a key path only when not opening and encryption is
        // on (conversion always counts as encrypted), and a legacy path only in conversion mode.
        // Example: CreateNew with encryption turned off and an empty key path is allowed.
        OpenCommand = new(OpenAsync, () => !IsBusy && LedgerPath.Trim().Length > 0
            && (Mode == LedgerOpenMode.OpenExisting || !EncryptFile || KeyFilePath.Trim().Length > 0)
            && (!IsLegacy || LegacyPath.Trim().Length > 0));
    }
    public LedgerOpenMode Mode
    {
        get => mode;
        set
        {
            // A mode switch clears the key path and resets encryption to on, so a key picked for
            // opening never serves as a save target or the reverse; all mode-dependent properties
            // are then announced.
            if (!Set(ref mode, value)) return;
            KeyFilePath = "";
            encrypt = true;
            Changed(nameof(EncryptFile));
            Changed(nameof(PlainFile));
            Changed(nameof(CanChooseProtection));
            Changed(nameof(CanUseKey));
            Changed(nameof(IsLegacy));
            Changed(nameof(KeyLabel));
            Changed(nameof(Notice));
        }
    }
    public bool CanChooseProtection => Mode == LedgerOpenMode.CreateNew;
    public bool EncryptFile
    {
        // Outside CreateNew the stored flag is ignored and the file is treated as encrypted.
        get => !CanChooseProtection || encrypt;
        set
        {
            // Ignored outside CreateNew or when the value is unchanged. Turning encryption off
            // drops the key path and the remember flag, since an unencrypted file gets no key.
            if (!CanChooseProtection || !Set(ref encrypt, value)) return;
            if (!value)
            {
                KeyFilePath = "";
                RememberKey = false;
            }
            Changed(nameof(PlainFile));
            Changed(nameof(CanUseKey));
            Changed(nameof(Notice));
        }
    }
    public bool PlainFile
    {
        get => CanChooseProtection && !encrypt;
        set
        {
            // Setting false does nothing; PlainFile becomes false only when EncryptFile is set
            // back to true.
            if (value) EncryptFile = false;
        }
    }
    /// <summary>
    /// The key picker applies when opening, where a key may be needed, or when the new or converted
    /// file is encrypted.
    /// </summary>
    public bool CanUseKey => Mode == LedgerOpenMode.OpenExisting || EncryptFile;
    public bool IsLegacy => Mode == LedgerOpenMode.ConvertLegacyDatabase;
    public string LedgerPath { get => ledgerPath; set => Set(ref ledgerPath, value); }
    public string KeyFilePath { get => keyFilePath; set => Set(ref keyFilePath, value); }
    public string LegacyPath { get => legacyPath; set => Set(ref legacyPath, value); }
    public bool RememberKey { get => remember; set => Set(ref remember, value); }
    /// <summary>
    /// IsReady is the inverse of IsBusy, so it is re-announced whenever busy actually changes.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) Changed(nameof(IsReady)); } }
    public bool IsReady => !IsBusy;
    public string Error { get => error; private set => Set(ref error, value); }
    public string KeyLabel => Mode == LedgerOpenMode.OpenExisting
        ? "Schlüsseldatei (leer = auf diesem PC hinterlegter Schlüssel)"
        : "Neue Schlüsseldatei speichern als";
    public string Notice => IsLegacy
        ? "Die bisherige .db-Datei bleibt unverändert und unverschlüsselt erhalten. Eine neue verschlüsselte .ledger-Datei und ein neuer Schlüssel werden erzeugt. Alte GDesk-Instanzen vorher schließen."
        : Mode == LedgerOpenMode.CreateNew && !EncryptFile
            ? "Achtung: Datei, Belege und Sicherungen sind unverschlüsselt und ohne Schlüssel lesbar. Es wird keine Key-Datei angelegt."
            : Mode == LedgerOpenMode.CreateNew
                ? "Eine verschlüsselte Datenbank und ein zufälliger Schlüssel werden angelegt (empfohlen). Vorhandene Dateien werden nicht überschrieben."
                : "Der Dateischutz wird automatisch erkannt. Verschlüsselte Dateien benötigen die passende Key-Datei oder den optional gespeicherten Windows-Schlüssel; bei unverschlüsselten Dateien die Schlüsselauswahl leer lassen. Vor dem Öffnen entsteht eine geprüfte Sicherung mit demselben Dateischutz.";
    public ILocalLedgerSession? OpenedSession { get; private set; }
    public System.Action? Completed { get; set; }
    public UiCommand OpenCommand { get; }
    public UiCommand BrowseLedgerCommand { get; }
    public UiCommand BrowseKeyCommand { get; }
    public UiCommand BrowseLegacyCommand { get; }
    /// <summary>
    /// Every notification, for any property, also refreshes all commands so their enabled state
    /// follows the current values; the null-conditional calls skip commands not yet assigned.
    /// </summary>
    protected override void Changed(string name = "")
    {
        base.Changed(name);
        OpenCommand?.Refresh(); BrowseLedgerCommand?.Refresh(); BrowseKeyCommand?.Refresh();
        BrowseLegacyCommand?.Refresh();
    }
    private async Task OpenAsync()
    {
        // Clears the message of a previous attempt before trying again.
        IsBusy = true; Error = "";
        try
        {
            LedgerOpenRequest request = new(Mode, LedgerPath, KeyFilePath, RememberKey, LegacyPath, EncryptFile);
            // The request is built on the calling thread from the current property values, then
            // the open runs on a thread-pool thread so the UI is not blocked.
            OpenedSession = await Task.Run(() => files.OpenAsync(request));
        }
        catch (Exception exception) when (UnexpectedFailureHandler.CanHandle(exception))
        {
            // Only exceptions accepted by UnexpectedFailureHandler are caught; if the interaction
            // service does not handle the failure itself, its description is shown in Error.
            if (!interaction.HandleUnexpectedFailure(exception))
                Error = interaction.DescribeError(exception);
        }
        finally { IsBusy = false; }
        // Runs after IsBusy is reset, so Completed only fires once the dialog is idle again and a
        // session exists; a failed attempt never assigns OpenedSession.
        if (OpenedSession != null) Completed?.Invoke();
    }
}
