/*
 * Offers two routes to a Linux package update: an online check against a signed feed followed by a
 * download, or a locally picked package file verified against a SHA-256 checksum the user enters.
 * When the window opens, it detects the installed package and adapts its labels to the package
 * type. Both routes end by storing a verified package in the shared package field, which unlocks
 * the install actions: copying a command or handing the file to the system launcher. Every handler
 * runs through RunAsync, which disables the action buttons, blocks closing while busy and reports
 * failures in a status text.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using RenmeVik.Application.Software;
using Avalonia.Platform.Storage;
using RenmeVik.Infrastructure.Software;

namespace RenmeVik.AvaloniaPrototype;

public partial class LinuxUpdatesWindow : Window
{
    /// <summary>
    /// Set for the whole of each RunAsync call; the Closing handler refuses to close the window
    /// while it is true.
    /// </summary>
    private bool busy;
    private LinuxInstallation? installation;
    private string? source;
    private LinuxUpdatePackage? package;
    /// <summary>
    /// Becomes true once the install command was copied or the launcher accepted the file;
    /// ClearPackage then leaves the staged files on disk for that command or package manager.
    /// </summary>
    private bool handedOff;
    /// <summary>
    /// Kept from an offering online check so DownloadOnline reuses the same feed; disposed when the
    /// window closes.
    /// </summary>
    private HttpUpdateSource? onlineSource;
    private UpdateRelease? offer;

    public LinuxUpdatesWindow()
    {
        InitializeComponent();
        // If no supported installation is found, installation stays null, so RunAsync's finally
        // keeps the check and pick buttons disabled.
        Opened += async (_, _) => await RunAsync(async () =>
        {
            installation = await LinuxPackageUpdates.InstalledAsync();
            if (installation is null)
            {
                Installed.Text = "GDesk ist nicht als unterstütztes DEB- oder RPM-Paket installiert.";
                return;
            }
            Installed.Text = $"Installierte Paketversion · {installation.PackageVersion} ({installation.PackageType})";
            LocalPackageInstructions.Text = $"Wählen Sie das erhaltene {installation.PackageType}-Paket und geben Sie die zugehörige SHA-256-Prüfsumme ein.";
            PickButton.Content = $"{installation.PackageType}-Paket auswählen …";
            CopyCommandButton.Content = $"{installation.CommandLabel}-Befehl kopieren";
        });
        // The |= keeps a cancellation already set by another Closing handler.
        Closing += (_, args) => args.Cancel |= busy;
        Closed += (_, _) =>
        {
            ClearPackage();
            onlineSource?.Dispose();
        };
    }

    private async void CheckOnline(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var installed = installation;
            if (installed is null)
                return;
            // The publisher's public key is the trust anchor of the signed feed, shipped as an
            // embedded resource like the desktop program's.
            using var key = typeof(LinuxUpdatesWindow).Assembly.GetManifestResourceStream("RenmeVik.UpdatePublicKey")
                ?? throw new InvalidDataException("Update-Vertrauensanker fehlt.");
            var publicKey = await new StreamReader(key).ReadToEndAsync();
            // RPM installations read the RPM feed; any other installation reads the generic Linux
            // feed.
            var source = installed.IsRpm ? HttpUpdateSource.CreatePublicLinuxRpm(publicKey) : HttpUpdateSource.CreatePublicLinux(publicKey);
            var latest = await source.ReadAsync(CancellationToken.None);
            // Only an available release newer than the installed package is offered.
            var release = latest.Available && await LinuxPackageUpdates.IsNewerAsync(latest, installed) ? latest : null;
            if (release is null)
                OnlineStatus.Text = "Die gewählte Version ist bereits installiert.";
            else
            {
                // Source and offer are stored only when a newer release exists, so the download
                // button remains disabled after a check that offers nothing.
                onlineSource = source;
                offer = release;
                DownloadOnlineButton.IsEnabled = true;
                OnlineStatus.Text = $"Version {OfferVersion(release)} ist verfügbar.";
                OfferNotes.Text = string.IsNullOrWhiteSpace(release.Notes) ? "" : $"Versionshinweise: {release.Notes}";
            }
        }, OnlineStatus);

    private async void DownloadOnline(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var source = onlineSource;
            var release = offer;
            if (source is null || release is null)
                return;
            // Clears any locally verified package and its status first, so only one prepared
            // package is pending at a time.
            InvalidateCheck();
            OnlineStatus.Text = $"Version {OfferVersion(release)} wird heruntergeladen …";
            package = await LinuxPackageUpdates.DownloadAsync(source, release);
            OnlineStatus.Text = $"Version {package.Version} heruntergeladen und geprüft.";
            InstallActions.IsVisible = true;
        }, OnlineStatus);

    /// <summary>
    /// The flag decides whether the button that opens the package manager is shown and which
    /// install instruction appears.
    /// </summary>
    internal LinuxUpdatesWindow(bool ledgerClosed) : this()
    {
        InstallerButton.IsVisible = ledgerClosed;
        InstallInstructions.Text = ledgerClosed
            ? "Schließen Sie GDesk vor der Installation. Die Paketverwaltung fragt nach der Freigabe."
            : "Speichern Sie Ihre Arbeit und schließen Sie GDesk, bevor Sie den Installationsbefehl ausführen.";
    }

    private async void ChoosePackage(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (installation is not { } installed)
                return;
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "GDesk-Update auswählen",
                FileTypeFilter = [new FilePickerFileType($"{installed.PackageType}-Paket") { Patterns = [$"*{installed.Extension}", $"*.{installed.PackageType}"] }]
            });
            if (files.Count == 0)
                return;
            var file = files[0];
            try
            {
                // TryGetLocalPath yields null for a non-local item; source then stays null and
                // RunAsync leaves the verify button disabled.
                source = file.TryGetLocalPath();
                SelectedFile.Text = file.Name;
                InvalidateCheck();
                if (source is null)
                    UpdateStatus.Text = $"Wählen Sie eine lokale {installed.PackageType}-Datei.";
            }
            finally
            {
                // Only the path string is kept, so the storage item is released even if updating
                // the labels throws.
                file.Dispose();
            }
        });

    private void InvalidateCheck(object? sender, TextChangedEventArgs e) => InvalidateCheck();

    private void InvalidateCheck()
    {
        // Returns early while the named controls are not yet assigned, so a text-change event
        // raised before then does nothing.
        if (UpdateStatus is null)
            return;
        ClearPackage();
        InstallActions.IsVisible = false;
        Command.IsVisible = false;
        Command.Text = null;
        UpdateStatus.Text = "";
    }

    private async void VerifyPackage(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (source is null)
                return;
            // A null hash text becomes an empty string after trimming, and PrepareAsync decides
            // whether that input is valid.
            InvalidateCheck();
            package = await LinuxPackageUpdates.PrepareAsync(source, ExpectedHash.Text?.Trim() ?? "");
            // Any manager other than Apt (dpkg) gets the message that names the RPM signature.
            UpdateStatus.Text = package.Manager == LinuxPackageManager.Apt
                ? $"Update {package.Version} · SHA-256 stimmt überein."
                : $"Update {package.Version} · SHA-256 und RPM-Signatur geprüft.";
            InstallActions.IsVisible = true;
        }, UpdateStatus);

    private async void CopyCommand(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (package is null)
                return;
            // The command is shown as well as copied. handedOff is set before the clipboard write,
            // so the staged package survives later clearing even when no clipboard is available.
            Command.Text = package.InstallCommand;
            Command.IsVisible = true;
            handedOff = true;
            var clipboard = Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(package.InstallCommand);
        });

    private async void OpenInstaller(object? sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (package is null)
                return;
            // A false result leaves handedOff unchanged, so the staged package can still be
            // discarded and the command route used.
            if (!await Launcher.LaunchFileInfoAsync(new FileInfo(package.Path)))
                UpdateStatus.Text = "Die Paketverwaltung konnte nicht geöffnet werden. Verwenden Sie den Installationsbefehl.";
            else
            {
                handedOff = true;
                UpdateStatus.Text = "Updatepaket an die Paketverwaltung übergeben. Schließen Sie GDesk und bestätigen Sie die Installation dort.";
            }
        });

    private void CloseWindow(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// For example, version "1.2.0" with RpmRelease "3" gives "1.2.0-3"; without an RpmRelease it
    /// gives just "1.2.0".
    /// </summary>
    private static string OfferVersion(UpdateRelease release) =>
        release.RpmRelease is { } rpmRelease ? $"{release.Version}-{rpmRelease}" : release.Version;

    private void ClearPackage()
    {
        // A handed-off package keeps its staging directory. IO and permission errors from the
        // delete are swallowed so that closing or re-checking still proceeds.
        if (!handedOff)
        {
            try
            {
                package?.Staging.Delete(recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        package = null;
        // Reset so the next prepared package is cleaned up normally.
        handedOff = false;
    }

    /// <summary>
    /// Wraps every handler action: it disables the action buttons and marks the window busy. On
    /// failure it writes the exception message into status. It then re-enables the buttons from the
    /// current state. Without a status block, errors are dropped silently.
    /// </summary>
    private async Task RunAsync(Func<Task> action, TextBlock? status = null)
    {
        busy = true;
        CheckOnlineButton.IsEnabled = false;
        DownloadOnlineButton.IsEnabled = false;
        PickButton.IsEnabled = false;
        VerifyButton.IsEnabled = false;
        status?.Classes.Remove("success");
        status?.Classes.Remove("warning");
        // Assertive while the action runs, so progress messages are announced at once; success
        // lowers it to Polite, while a failure leaves it Assertive.
        if (status is not null)
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);
        try
        {
            await action();
            status?.Classes.Add("success");
            if (status is not null)
                AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        }
        catch (Exception ex)
        {
            if (status is not null)
            {
                // The failure message replaces any progress text the action wrote, and the warning
                // class replaces the success styling.
                status.Text = $"Vorgang fehlgeschlagen: {ex.Message}";
                status.Classes.Add("warning");
            }
        }
        finally
        {
            busy = false;
            // Each button's state is recomputed from the fields rather than restored, so download,
            // for example, is enabled only while an offer exists.
            CheckOnlineButton.IsEnabled = installation is not null;
            DownloadOnlineButton.IsEnabled = offer is not null;
            PickButton.IsEnabled = installation is not null;
            VerifyButton.IsEnabled = source is not null;
        }
    }
}
