/*
 * Drives the backup, restore, key export and remember-key actions for the open ledger file, plus
 * the status texts shown beside them. Each command runs only when a session, file dialogs and the
 * ready check are all present, and the two key commands also need an encrypted file. The dialogs
 * pick paths first; then the work is handed to the injected run callback together with a success
 * message, and the session call itself runs on a worker thread. LastFile is cleared before each
 * action and set only after the session call returns.
 */
using RenmeVik.Application.DataFiles;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DataMaintenanceViewModel : ObservableObject
{
    private readonly ILocalLedgerSession? session;
    private readonly IDataFileDialogs? dialogs;
    private readonly IUserInteraction interaction;
    private string lastFile = "";

    public DataMaintenanceViewModel(
        ILocalLedgerSession? session,
        IDataFileDialogs? dialogs,
        IUserInteraction interaction,
        Func<Func<Task>, string, Task> run,
        Func<bool> ready)
    {
        this.session = session;
        this.dialogs = dialogs;
        this.interaction = interaction;
        // The handlers use null-forgiving access on session and dialogs because these can-execute
        // checks already require both to be non-null.
        BackupCommand = new UiCommand(() => BackupAsync(run), () => session is not null && dialogs is not null && ready());
        RestoreCommand = new UiCommand(() => RestoreAsync(run), () => session is not null && dialogs is not null && ready());
        ExportKeyCommand = new UiCommand(() => ExportAsync(run), () => session is not null && dialogs is not null && ready() && session.IsEncrypted);
        RememberKeyCommand = new UiCommand(() => RememberAsync(run), () => session is not null && dialogs is not null && ready() && session.IsEncrypted);
    }

    public bool IsAvailable => session is not null;

    /// <summary>
    /// A missing session gives null here, which is not false, so the encrypted wording is shown.
    /// </summary>
    public string ProtectionStatus => session?.IsEncrypted != false
        ? "Verschlüsselte Datei – passende Key-Datei oder optionaler Windows-Schlüssel erforderlich."
        : "Unverschlüsselte Datei – Daten, Belege und Sicherungen sind ohne Schlüssel lesbar.";

    public string KeyAdvice => session?.IsEncrypted != false
        ? "Key-Datei getrennt sichern. Wer Datei und Schlüssel besitzt, kann die Buchhaltung öffnen. Ohne Key-Datei oder hinterlegten Windows-Schlüssel ist keine Wiederherstellung möglich. Der Windows-Schlüssel ersetzt die portable Key-Datei nicht."
        : "Diese Datei und ihre Sicherungen sind ohne Schlüssel lesbar. Schützen Sie den Zugriff auf alle Kopien. Für diese Datei wird keine Key-Datei benötigt.";

    public string FilePath => session?.FilePath ?? "Keine Dateisitzung verfügbar.";
    public string KeyFingerprint => session?.KeyFingerprint ?? "";
    public bool IsKeyRemembered => session?.IsKeyRemembered == true;
    public string RememberLabel => IsKeyRemembered ? "Hinterlegten Schlüssel entfernen" : "Schlüssel auf diesem PC merken";
    /// <summary>
    /// Unlike the two texts above, this compares with == false, so a missing session falls through
    /// to the IsKeyRemembered branch (false) and reads "held only in the open session".
    /// </summary>
    public string KeyStatus => session?.IsEncrypted == false
        ? "Unverschlüsselte Datei; kein Schlüssel vorhanden."
        : IsKeyRemembered ? "Schlüssel ist für dieses Windows-Benutzerkonto geschützt hinterlegt." : "Schlüssel wird nur in der geöffneten Sitzung gehalten.";
    public string LastFile { get => lastFile; private set => Set(ref lastFile, value); }
    public string UpgradeBackup => session?.UpgradeBackupPath is { } path ? $"Ausgangssicherung vor dem Datei-Upgrade: {path}" : "";
    public string OpeningBackup => session?.OpeningBackupPath is { } path ? $"Automatische Sicherung vor dieser Sitzung: {path}" : "Eine Öffnungssicherung entsteht beim nächsten Öffnen einer vorhandenen .ledger-Datei.";
    public UiCommand BackupCommand { get; }
    public UiCommand RestoreCommand { get; }
    public UiCommand ExportKeyCommand { get; }
    public UiCommand RememberKeyCommand { get; }
    public Action? KeyStoreChanged { get; set; }

    /// <summary>
    /// Lets outside code re-raise the three key-dependent properties after the key store changes
    /// elsewhere, since they are computed and not stored.
    /// </summary>
    public void RefreshKeyState()
    {
        Changed(nameof(IsKeyRemembered));
        Changed(nameof(RememberLabel));
        Changed(nameof(KeyStatus));
    }

    /// <summary>
    /// ready() and the session's encryption state are not observed, so callers must call this for
    /// the commands to re-evaluate whether they can run.
    /// </summary>
    public void RefreshCommands()
    {
        BackupCommand.Refresh();
        RestoreCommand.Refresh();
        ExportKeyCommand.Refresh();
        RememberKeyCommand.Refresh();
    }

    private Task BackupAsync(Func<Func<Task>, string, Task> run)
    {
        // Uses local time, so a backup at 14:05:09 on a given day gets a name ending in
        // -140509.ledger. A cancelled dialog returns null and nothing runs.
        var path = dialogs!.SaveLedger("GDesk-Sicherung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ledger");
        return path is null ? Task.CompletedTask : run(async () =>
        {
            LastFile = "";
            await Task.Run(() => session!.BackupAsync(path));
            LastFile = "Sicherung erstellt und geprüft: " + path;
        }, "Sicherung mit bisherigem Dateischutz erstellt und geprüft.");
    }

    private async Task RestoreAsync(Func<Func<Task>, string, Task> run)
    {
        var source = dialogs!.OpenLedger();
        if (source is null)
            return;
        // requiresKey defaults to true, so the restore asks for a key unless the inspection
        // finishes and says otherwise.
        var inspected = false;
        var requiresKey = true;
        await run(async () =>
        {
            requiresKey = await session!.RequiresKeyForFileAsync(source);
            inspected = true;
        }, "Dateischutz der Sicherungsdatei erkannt.");
        // inspected is set only after the inspection body completes, so if run returns without
        // finishing it, the restore ends here without asking for a key.
        if (!inspected)
            return;
        // An unencrypted source gets an empty key, which lets a cancelled key dialog (null) be
        // told apart from the case where no key is needed.
        var key = requiresKey ? dialogs.OpenKey() : "";
        if (key is null)
            return;
        var target = dialogs.SaveLedger("GDesk-Wiederhergestellt.ledger");
        if (target is null)
            return;
        await run(async () =>
        {
            LastFile = "";
            // Writes to the newly chosen target, so the open ledger is not replaced.
            await Task.Run(() => session!.RestoreCopyAsync(source, key, target));
            LastFile = "Wiederhergestellt und geprüft: " + target + ". Über „Datei wechseln“ öffnen; aktuelle Datei bleibt erhalten.";
        }, "Wiederherstellung als neue Datei abgeschlossen. Aktuelle Datendatei ist unverändert.");
    }

    private Task ExportAsync(Func<Func<Task>, string, Task> run)
    {
        var path = dialogs!.SaveKey();
        return path is null ? Task.CompletedTask : run(async () =>
        {
            LastFile = "";
            await Task.Run(() => session!.ExportKeyAsync(path));
            LastFile = "Schlüsseldatei exportiert: " + path;
        }, "Schlüsseldatei exportiert. Getrennt und sicher aufbewahren.");
    }

    private async Task RememberAsync(Func<Func<Task>, string, Task> run)
    {
        // Toggles the current state. Only removal asks for confirmation; storing the key proceeds
        // directly.
        var remember = !IsKeyRemembered;
        if (!remember && !interaction.Confirm("Den auf diesem PC hinterlegten Schlüssel entfernen? Beim nächsten Öffnen wird die passende Schlüsseldatei benötigt. Die Datenbank bleibt erhalten."))
            return;
        var updated = false;
        await run(async () =>
        {
            await Task.Run(() => session!.RememberKeyAsync(remember));
            // Notifies the derived properties only after the session call returns, so a failed
            // call leaves the label and status unchanged.
            Changed(nameof(IsKeyRemembered));
            Changed(nameof(RememberLabel));
            Changed(nameof(KeyStatus));
            updated = true;
        }, remember ? "Schlüssel für das aktuelle Windows-Benutzerkonto geschützt hinterlegt." : "Hinterlegter Schlüssel entfernt. Bitte Schlüsseldatei sicher aufbewahren.");
        // KeyStoreChanged fires outside run and only after a completed update.
        if (updated)
            KeyStoreChanged?.Invoke();
    }
}
