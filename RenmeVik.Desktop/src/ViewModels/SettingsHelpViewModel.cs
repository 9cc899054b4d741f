/*
 * Drives the settings and help page: section selection, color theme, help links, saved update
 * credentials and the update check, download and install flow. Sub-view-models for templates, data
 * files, key catalog and backup cleanup are attached after construction through the Configure
 * methods. Every network or file step goes through Operation, which hands the work to the injected
 * run delegate and holds a CancellationTokenSource while it runs. The presence of that source is
 * what IsUpdating reports, and most commands gate on it. Installing is staged in order: download
 * and verify, user confirmation, full backup, then launch the installer and close.
 */
using RenmeVik.Application.Software;
using RenmeVik.Desktop.Services;
using System.ComponentModel;
using System.Windows;

namespace RenmeVik.Desktop.ViewModels;

public sealed class SettingsHelpViewModel : ObservableObject
{
    private readonly SoftwareService service;
    private readonly IHelpActions actions;
    /// <summary>
    /// Host runner that receives the async work plus a completion message; Operation passes every
    /// update step through it.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// External readiness gate, re-evaluated on every command check; when it returns false,
    /// Enabled() blocks update actions.
    /// </summary>
    private readonly Func<bool> ready;
    private readonly IThemePreference? appearance;
    private readonly IProgramUpdateActions? programUpdate;
    private SettingsSection selectedSection;
    private UpdateRelease? release;
    /// <summary>
    /// status starts with the opt-in hint and is replaced in the constructor when updates are
    /// disabled; a non-null cancellation means an Operation is in progress.
    /// </summary>
    private string status = "Öffentliche Updates auf Ihren Klick prüfen; die optionale Startprüfung ist anfangs ausgeschaltet. Keine Anmeldung erforderlich.", notes = "", userName = ""; private bool passwordInput, startupCheckAttempted; private CancellationTokenSource? cancellation;

    public SettingsSection SelectedSection
    {
        // Falls back to the first section until a valid one has been set.
        get => selectedSection ?? Sections[0];
        set
        {
            // Only accepts instances from Sections, and loads the key catalog only when the
            // selection actually changed to "security" and loading is currently allowed.
            if (value is { } selected && Sections.Contains(selected) && Set(ref selectedSection, selected)
                && selected.Id == "security" && (KeyCatalog?.LoadCommand.CanExecute(null) ?? false))
            {
                KeyCatalog.LoadCommand.Execute(null);
            }
        }
    }
    public DocumentTemplatesViewModel? DocumentTemplates { get; private set; }
    public DocumentTemplatesViewModel? InvoiceTemplates { get; private set; }
    public DataMaintenanceViewModel? DataFiles { get; private set; }
    public KeyCatalogViewModel? KeyCatalog { get; private set; }

    /// <summary>
    /// Attached after construction; raising the change lets existing bindings pick up the
    /// late-assigned view-model.
    /// </summary>
    public void ConfigureDataFiles(DataMaintenanceViewModel files)
    {
        DataFiles = files;
        Changed(nameof(DataFiles));
    }

    public void ConfigureKeyCatalog(KeyCatalogViewModel catalog)
    {
        KeyCatalog = catalog;
        Changed(nameof(KeyCatalog));
    }
    public UpdateBackupCleanupViewModel? BackupCleanup { get; private set; }

    public void ConfigureBackupCleanup(UpdateBackupCleanupViewModel cleanup)
    {
        BackupCleanup = cleanup;
        Changed(nameof(BackupCleanup));
    }
    public void ConfigureDocumentTemplates(DocumentTemplatesViewModel templates, DocumentTemplatesViewModel? invoices = null)
    {
        DocumentTemplates = templates;
        InvoiceTemplates = invoices;
        Changed(nameof(DocumentTemplates)); Changed(nameof(InvoiceTemplates));
    }
    /// <summary>
    /// The Id strings are matched elsewhere, for example "updates" in OpenUpdatePageCommand and
    /// "security" in SelectedSection, so renaming an Id breaks those lookups.
    /// </summary>
    public IReadOnlyList<SettingsSection> Sections { get; } =
    [
        new("appearance", "Darstellung"), new("navigation", "Reiter & Start"),
        new("templates", "Dokumentenvorlagen"), new("updates", "Updates"),
        new("help", "Hilfe & Informationen"), new("security", "Sicherheit")
    ];
    public string StartupUpdateNotice { get; private set; } = "";
    public IReadOnlyList<AppearanceChoice> AppearanceChoices { get; } =
    [
        new(AppearanceTheme.Light, "Heller Modus"), new(AppearanceTheme.Classic2003, "Klassisch 2003"), new(AppearanceTheme.Dark, "Dunkler Modus")
    ];
    public string AppearanceStatus { get; private set; } =
        "Neue Installationen starten hell. Ihre Auswahl gilt sofort und beim nächsten Start.";

    public SettingsHelpViewModel(SoftwareService service, IHelpActions actions,
        Func<Func<Task>, string, Task> run, Func<bool> ready,
        IThemePreference? appearance = null, TabNavigationViewModel? navigation = null, IProgramUpdateActions? programUpdate = null)
    {
        this.service = service;
        this.actions = actions; this.run = run; this.ready = ready;
        if (!UpdatesEnabled)
        {
            status = "Onlineupdates sind in dieser Konfiguration deaktiviert. Verwenden Sie bei Bedarf das vollständige GDesk-Setup oder ein manuelles Update von buchhaltung-app.example. Ihre lokale Buchhaltung bleibt nutzbar.";
        }
        this.appearance = appearance; this.programUpdate = programUpdate;
        Navigation = navigation;
        // Navigation! is covered by the can-execute predicate, which requires a non-null
        // Navigation; the section is selected before the settings tab is shown.
        OpenUpdatePageCommand = new(() => { SelectedSection = Sections.Single(x => x.Id == "updates"); Navigation!.ShowSettings(); return Task.CompletedTask; }, () => Navigation is not null && ready() && !IsUpdating);
        if (navigation is not null)
        {
            // Forwards the navigation flag's change so bindings to CheckUpdatesOnStartup, which
            // wraps it, refresh as well.
            navigation.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TabNavigationViewModel.CheckUpdatesOnStartup)) Changed(nameof(CheckUpdatesOnStartup)); };
        }
        OpenHelpCommand = new(() => Action(actions.OpenHelp), () => actions is not null);
        OpenWebsiteCommand = new(() => Action(actions.OpenWebsite), () => actions is not null);
        ShowLegalCommand = new(() => Action(actions.ShowLegal), () => actions is not null && ready());
        CheckUpdateCommand = new(() => Operation(CheckCoreAsync, "Manuelle Updateprüfung abgeschlossen."), Enabled);
        DownloadCommand = new(async () =>
        {
            // Re-checks the gate because the command can be invoked directly, and returns silently
            // when there is no release.
            if (!Enabled() || release is not { } value) return;
            // A null path from SaveUpdate means no target was chosen, so nothing is downloaded.
            if (actions.SaveUpdate(release.FileName) is not { } path) return;
            await Operation(async ct =>
            {
                await service.DownloadAsync(release, path, ct);
                Status = "Updatepaket geprüft und gespeichert: " + path + "\nDatensicherung erstellen, GDesk schließen, in einen neuen leeren Ordner entpacken und den enthaltenen vollständigen Setup-Installer selbst starten. Keine Daten-/Schlüsseldateien überschreiben. Das Paket wird nicht automatisch gestartet.";
            }, "Updatepaket lokal gespeichert.");
        }, () => Enabled() && release is not null && SoftwareService.IsNewer(release));
        InstallCommand = new(() => InstallAsync(full: false), () => CanInstall(false));
        FullInstallCommand = new(() => InstallAsync(full: true), () => CanInstall(true));
        CancelCommand = new(() => { cancellation?.Cancel(); return Task.CompletedTask; }, () => cancellation is not null);
        ClearUpdateAccessCommand = new(async () =>
        {
            await Operation(async ct =>
            {
                await service.ClearUpdateAccessAsync(ct); userName = ""; passwordInput = false; InvalidateRelease();
                Changed(nameof(UpdateUserName)); Status = "Updatezugang auf diesem PC gelöscht. Es wurde keine Verbindung aufgebaut.";
            }, "Lokaler Updatezugang gelöscht.");
            // Runs after the operation, so the startup check is switched off only when clearing
            // actually removed the saved access.
            if (!service.HasSavedUpdateAccess) CheckUpdatesOnStartup = false;
        }, () => CanEditUpdateAccess && service.HasSavedUpdateAccess);
    }
    /// <summary>
    /// Full installs require a full-setup installer in the release; otherwise SelectInstallation
    /// must find one for the installed version.
    /// </summary>
    private bool CanInstall(bool full) => Enabled()
        && programUpdate?.CanInstall == true
        && release is not null
        && SoftwareService.IsNewer(release)
        && (full ? SoftwareService.FullInstallation(release) : SoftwareService.SelectInstallation(release)) is not null;
    /// <summary>
    /// Labels the action as a small update only when the selected installer declares a base version
    /// to patch from.
    /// </summary>
    public string InstallLabel => release is not null && SoftwareService.SelectInstallation(release)?.BaseVersion is not null
        ? "Kleines Update installieren …"
        : "Vollständiges Setup installieren …";
    private async Task InstallAsync(bool full)
    {
        // Kept in a local because a failed Operation calls InvalidateRelease, which sets the field
        // to null between stages.
        UpdateRelease candidate = release!;
        UpdateInstaller? installer = full ? SoftwareService.FullInstallation(candidate) : SoftwareService.SelectInstallation(candidate);
        string path;
        // Resolving the target path can fail on the file system; that is reported in Status before
        // any Operation starts.
        try { path = programUpdate!.DownloadPath(installer!.FileName); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Status = "Installationspaket kann nicht gespeichert werden: " + exception.Message;
            return;
        }
        // Operation swallows the expected exceptions, so these flags are the only signal that a
        // stage really completed.
        bool downloaded = false;
        await Operation(async ct =>
        {
            await service.DownloadInstallationAsync(candidate, installer, path, ct);
            downloaded = true;
            Status = "Installationspaket geprüft. Vor dem Installieren werden Ihre Daten gesichert.";
        }, "Installationspaket geprüft.");
        // Stops if the download failed, the gate closed meanwhile, or the user declines; the
        // backup never runs before confirmation.
        if (!downloaded || !Enabled() || !programUpdate.ConfirmInstall()) return;
        bool backedUp = false;
        await Operation(async ct =>
        {
            await programUpdate.BackupAsync(ct);
            backedUp = true;
        }, "Vollständige Sicherung vor dem Update erstellt.");
        // The installer is launched only after a successful backup; the release is passed with its
        // Installer replaced by the one actually downloaded.
        if (!backedUp || !Enabled()) return;
        try { programUpdate.LaunchAndClose(path, candidate with { Installer = installer }); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or System.ComponentModel.Win32Exception)
        {
            // The program stays open when launching fails, and the message says so.
            Status = "Update konnte nicht gestartet werden: " + exception.Message + " GDesk bleibt geöffnet.";
        }
    }

    public string UpdateOriginNotice => UpdatesEnabled
        ? "Signierte öffentliche Updates über https://buchhaltung-app.example/updates/. Keine Anmeldung; Buchhaltungsdaten und Schlüssel werden nicht übertragen."
        : "Dieser Programmstand verwendet vollständige manuelle Offline-Updates. Der bisherige RenmeVik-Server wird nicht mehr angesprochen; der neue Server ist noch nicht freigegeben.";
    public string UpdateWorkflowNotice => UpdatesEnabled
        ? "Installationspakete erst nach Prüfung des Angebots, Größe und Hash laden und ausdrücklich installieren. Daten, Schlüssel und Einstellungen bleiben erhalten."
        : "Für eine registrierte bisherige Installation SelbenixDesk-0.5.1-Manuelles-Update.exe verwenden. Das Paket sichert vor Installation Programmordner und Standardprofil. Für eine Neuinstallation das getrennte vollständige GDesk-Setup verwenden. Hinweise beim ersten Start selbst bestätigen.";
    public bool UpdatesEnabled => service?.UpdatesEnabled == true;
    public bool SupportsUpdateAccess => service?.CanConfigureUpdateAccess == true;
    /// <summary>
    /// Central gate for update actions: updates configured, help actions present, host ready, and
    /// no Operation running.
    /// </summary>
    private bool Enabled() => UpdatesEnabled && actions is not null && ready() && !IsUpdating;
    public TabNavigationViewModel? Navigation { get; }

    public bool CanConfigureStartupCheck => Enabled() && Navigation is not null;
    public bool CheckUpdatesOnStartup
    {
        // Always reports false while updates are disabled, whatever the stored navigation flag
        // says.
        get => UpdatesEnabled && (Navigation?.CheckUpdatesOnStartup ?? false);
        // Turning the check on requires CanConfigureStartupCheck; turning it off only needs
        // Navigation, so it also works while updates are disabled.
        set { if (Navigation is null || (value && !CanConfigureStartupCheck)) return; Navigation.CheckUpdatesOnStartup = value; Changed(); }
    }

    /// <summary>
    /// True only after a startup notice was produced and the offered incremental installer patches
    /// from the same version string that VersionText shows.
    /// </summary>
    public bool HasStartupIncrementalUpdate =>
        StartupUpdateNotice.Length > 0
        && release is not null
        && SoftwareService.IsNewer(release)
        && SoftwareService.SelectInstallation(release)?.BaseVersion == "0.5.8";
    public async Task CheckAtStartupAsync()
    {
        // The flag is set before the enable checks, so a skipped startup check is not retried
        // later on the same instance.
        if (startupCheckAttempted) return;
        startupCheckAttempted = true;
        if (!CheckUpdatesOnStartup || !Enabled()) return;
        await Operation(CheckCoreAsync, "Updateprüfung beim Start abgeschlossen.");
        // Status at this point holds either the check result or the error text written by
        // Operation, and the notice repeats it.
        StartupUpdateNotice = "Updateprüfung beim Start: " + Status + " Details unter Einstellungen & Hilfe.";
        Changed(nameof(StartupUpdateNotice)); Changed(nameof(HasStartupIncrementalUpdate));
    }
    private async Task CheckCoreAsync(CancellationToken ct)
    {
        // Clears the old offer first, so download and install stay disabled while the check runs
        // and after it fails.
        InvalidateRelease();
        DownloadCommand.Refresh();
        InstallCommand.Refresh();
        var value = await service.CheckAsync(ct);
        release = value; Notes = value.Notes;
        // Dates are formatted as dd.MM.yyyy to match the German UI.
        Status = SoftwareService.IsNewer(value) ? $"Version {value.Version} ist verfügbar ({value.Published:dd.MM.yyyy})." : "Keine neuere freigegebene Version verfügbar. Installiert: 0.5.8.";
        if (SoftwareService.IsNewer(value))
        {
            var incremental = SoftwareService.SelectInstallation(value);
            // Sizes are shown in decimal megabytes: a ByteCount of 12345678 becomes 12.345678 and
            // prints as "12.3 MB". A selected installer without a base version is the full setup.
            Status += incremental?.BaseVersion is { } version ? $"\nInkrementelles Update von {version}: {(decimal)incremental.ByteCount/1000000m:0.0} MB. Nur geänderte Programmdateien." : incremental is not null ? $"\nVollständiges Setup: {(decimal)incremental.ByteCount/1000000m:0.0} MB." : "\nKein kleines Update für diese Ausgangsversion vorhanden. Vollständiges Setup bei Bedarf ausdrücklich auswählen.";
            // Adds the separate full-setup size only when the main offer is incremental
            // (incremental installers exist or the primary installer has a base version), so the
            // full setup is not listed twice.
            if (SoftwareService.FullInstallation(value) is { } full && (value.IncrementalInstallers is { Count: > 0 } || value.Installer?.BaseVersion is not null))
                Status += $"\nVollständiges Setup separat: {(decimal)full.ByteCount/1000000m:0.0} MB.";
        }
    }
    public bool CanChangeAppearance => appearance is not null;
    public AppearanceChoice SelectedAppearance
    {
        // With no preference service, the choice matching default(AppearanceTheme) is shown.
        get => AppearanceChoices.Single(x => x.Theme == (appearance?.Theme ?? default));
        set
        {
            // Ignores unknown instances and re-selecting the current theme, so no redundant save
            // happens.
            if (appearance is null || value is null || !AppearanceChoices.Contains(value) || value == SelectedAppearance) return;
            try { appearance.SetTheme(value.Theme); AppearanceStatus = value.Name + " gespeichert."; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { AppearanceStatus = "Farbschema konnte nicht gespeichert werden: " + exception.Message; }
            // Raised even after a failed save, so the binding re-reads the theme that is actually
            // active.
            Changed(); Changed(nameof(AppearanceStatus));
        }
    }

    public bool CanEditUpdateAccess => Enabled() && service.CanConfigureUpdateAccess;
    /// <summary>
    /// The password is not bound; the view reports through SetPasswordInputAvailable whether one
    /// has been entered.
    /// </summary>
    public bool CanSaveUpdateAccess => CanEditUpdateAccess && !string.IsNullOrWhiteSpace(UpdateUserName)
        && passwordInput;
    public string UpdateUserName { get => userName; set { if (Set(ref userName, value)) Changed(nameof(CanSaveUpdateAccess)); } }
    public string UpdateAccessStatus => service?.HasSavedUpdateAccess == true
        ? "Updatezugang für dieses Windows-Benutzerkonto gespeichert. Gespeicherte Werte werden nicht angezeigt."
        : "Kein Updatezugang gespeichert. Nur für einen geschützten Updateserver erforderlich.";
    public void SetPasswordInputAvailable(bool available) { passwordInput = available; Changed(nameof(CanSaveUpdateAccess)); }
    public async Task SaveUpdateAccessAsync(string password)
    {
        if (!CanSaveUpdateAccess) return;
        // The user name is captured before the Operation because the success path clears the bound
        // field.
        var enteredUser = UpdateUserName;
        await Operation(async ct =>
        {
            await service.SaveUpdateAccessAsync(enteredUser, password, ct);
            // After saving, the inputs are cleared and the current offer is discarded, so the next
            // check uses the new access.
            userName = ""; passwordInput = false; InvalidateRelease(); Changed(nameof(UpdateUserName));
            Status = "Updatezugang mit Windows-DPAPI für dieses Benutzerkonto gespeichert. Es wurde keine Verbindung aufgebaut.";
        }, "Lokaler Updatezugang verschlüsselt gespeichert.");
    }
    /// <summary>
    /// Also notifies HasStartupIncrementalUpdate because it depends on release.
    /// </summary>
    private void InvalidateRelease() { release = null; Notes = ""; Changed(nameof(HasStartupIncrementalUpdate)); }
    private async Task Operation(Func<CancellationToken, Task> action, string message)
    {
        await run(async () =>
        {
            // Creating the source is what flips IsUpdating to true; the commands are refreshed
            // right away so they reflect the running state.
            cancellation = new(); Changed(nameof(IsUpdating)); Status = "Vorgang läuft …"; RefreshCommands();
            try { await action(cancellation.Token); }
            catch (OperationCanceledException) { Status = "Vorgang abgebrochen oder Zeitlimit erreicht. Die lokale Buchhaltung bleibt nutzbar."; }
            catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { InvalidateRelease(); Status = "Vorgang nicht abgeschlossen: " + exception.Message; }
            finally { cancellation.Dispose(); cancellation = null; Changed(nameof(IsUpdating)); RefreshCommands(); }
        }, message);
    }

    public string VersionText => "GDesk 0.5.8 · Freeware · www.buchhaltung-app.example";
    public bool IsUpdating => cancellation is not null;
    public string Status { get => status; private set => Set(ref status, value); }
    public string Notes { get => notes; private set => Set(ref notes, value); }
    public UiCommand OpenHelpCommand { get; }
    public UiCommand OpenWebsiteCommand { get; }
    public UiCommand ShowLegalCommand { get; }
    public UiCommand CheckUpdateCommand { get; }
    public UiCommand DownloadCommand { get; }
    public UiCommand InstallCommand { get; }
    public UiCommand OpenUpdatePageCommand { get; }
    public UiCommand FullInstallCommand { get; }
    public UiCommand CancelCommand { get; }
    public UiCommand ClearUpdateAccessCommand { get; }
    /// <summary>
    /// Refreshes child view-models too, because their can-execute state also depends on the shared
    /// readiness and update state.
    /// </summary>
    public void RefreshCommands()
    {
        KeyCatalog?.RefreshCommands(); DocumentTemplates?.Refresh(); InvoiceTemplates?.Refresh(); BackupCleanup?.Refresh(); CheckUpdateCommand.Refresh(); DownloadCommand.Refresh();
        InstallCommand.Refresh(); FullInstallCommand.Refresh(); CancelCommand.Refresh(); ShowLegalCommand.Refresh(); ClearUpdateAccessCommand.Refresh();
        Changed(nameof(InstallLabel)); Changed(nameof(CanEditUpdateAccess)); Changed(nameof(CanSaveUpdateAccess)); Changed(nameof(UpdateAccessStatus));
        Changed(nameof(CanConfigureStartupCheck)); Changed(nameof(CheckUpdatesOnStartup)); OpenUpdatePageCommand.Refresh();
        Changed(nameof(HasStartupIncrementalUpdate));
    }
    /// <summary>
    /// Runs a synchronous help action as a completed Task so it fits UiCommand; shell errors are
    /// shown in Status instead of being thrown.
    /// </summary>
    private Task Action(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is IOException or Win32Exception) { Status = exception.Message; }
        return Task.CompletedTask;
    }
}
