/*
 * Prepares and starts an in-place program update. It checks that the registered install location
 * equals the running program directory, makes a fresh download folder, and backs up the open
 * ledger. It then re-verifies the downloaded setup's name, size and SHA-256 hash and starts it
 * silently before closing the app. LaunchAndClose repeats the installation and version checks but
 * does not back up or confirm by itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Software;
using Microsoft.Win32;

namespace RenmeVik.Desktop.Services;

/// <summary>Local setup handoff boundary; update and data files never leave this computer.</summary>
public sealed class ProgramUpdateActions(
    string programDirectory, string preferences, ILocalLedgerSession session,
    Func<bool> confirm, Action close) : IProgramUpdateActions
{
    public bool CanInstall
    {
        get
        {
            // Only the current user's uninstall entry is read. A missing key or value, or a
            // location that differs after normalizing and trimming trailing backslashes, gives
            // false. The comparison ignores case, so C:\Apps\X\ and c:\apps\x match.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{92499DE5-584D-41D2-B786-C62FF8BA05FA}_is1");
            return key?.GetValue("InstallLocation") is string location
                   && Path.GetFullPath(location).TrimEnd('\\').Equals(
                       Path.GetFullPath(programDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public string DownloadPath(string name)
    {
        // Rejects names with any directory part, such as ..\a-win-x64-Setup.exe, and names lacking
        // the exact case-sensitive suffix.
        if (Path.GetFileName(name) != name || !name.EndsWith("-win-x64-Setup.exe", StringComparison.Ordinal))
            throw new ArgumentException("Ungültiger Installationsname.");
        var directory = Path.Combine(preferences, "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory); // Unique while running; no self-delete.
        return Path.Combine(directory, name);
    }

    public bool ConfirmInstall() => CanInstall && confirm();

    public async Task BackupAsync(CancellationToken ct)
    {
        // The backup goes to a Sicherungen folder beside the ledger file. The UTC timestamp plus a
        // GUID keeps two backups in the same second apart.
        var folder = Path.Combine(Path.GetDirectoryName(session.FilePath)!, "Sicherungen");
        Directory.CreateDirectory(folder);
        var backup = Path.Combine(folder, Path.GetFileNameWithoutExtension(session.FilePath)
            + ".Vor-Update-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")
            + ".ledger");
        await session.BackupAsync(backup, ct);
        // A cancellation requested while the backup ran still throws here, even if the backup
        // itself completed.
        ct.ThrowIfCancellationRequested();
    }

    public void LaunchAndClose(string path, UpdateRelease release)
    {
        if (!CanInstall || !SoftwareService.IsNewer(release) || release.Installer is not { } installer)
            throw new InvalidOperationException("Keine passende installierte Anwendung oder kein neueres Installationspaket.");
        var info = CreateStartInfo(path, release, programDirectory, Environment.ProcessId,
            session.FilePath, preferences);
        // Both usings last until the method returns. FileShare.Read keeps the verified file closed
        // to writers until the setup has started and close has run.
        using var _ = OpenVerifiedInstaller(path, installer);
        using var process = Process.Start(info) ?? throw new IOException("Updateinstallation konnte nicht gestartet werden.");
        close();
    }

    /// <summary>Keeps the checked file readable and unchanged until the setup process has started.</summary>
    public static FileStream OpenVerifiedInstaller(string path, UpdateInstaller installer)
    {
        // The name is checked before the file is opened. Convert.ToHexString yields uppercase hex,
        // so installer.Sha256 must be uppercase to match.
        if (Path.GetFileName(path) != installer.FileName)
            throw new InvalidDataException("Installationsname wurde verändert.");
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (stream.Length != installer.ByteCount
                || Convert.ToHexString(SHA256.HashData(stream)) != installer.Sha256)
                throw new InvalidDataException("Installationsdatei wurde nach dem Download verändert. GDesk bleibt geöffnet.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public static ProcessStartInfo CreateStartInfo(string path, UpdateRelease release,
        string directory, int processId, string database, string? preferences = null)
    {
        // Installer, directory and database paths must be fully qualified and not on a network
        // drive. Paths starting with two backslashes are refused before DriveInfo is asked.
        if (release.Installer is not { } installer || Path.GetFileName(path) != installer.FileName || processId <= 0)
            throw new ArgumentException("Ungültiger Installationsauftrag.");
        foreach (var local in new[] { path, directory, database })
            if (!Path.IsPathFullyQualified(local) || local.StartsWith(@"\\", StringComparison.Ordinal)
                || new DriveInfo(Path.GetPathRoot(local)!).DriveType == DriveType.Network)
                throw new ArgumentException("Lokale absolute Updatepfade erforderlich.");
        var info = new ProcessStartInfo(Path.GetFullPath(path))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
        {
            "/SP-", "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOCLOSEAPPLICATIONS",
            "/DIR=" + Path.GetFullPath(directory),
            "/RENMEVIKWAITPID=" + processId,
            "/RENMEVIKRESTART=1",
            "/RENMEVIKOPEN=" + Path.GetFullPath(database)
        }) info.ArgumentList.Add(argument);
        if (preferences != null)
        {
            // Preferences get the qualification and double-backslash checks, but not the
            // network-drive check used for the other paths.
            if (!Path.IsPathFullyQualified(preferences) || preferences.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ArgumentException("Lokales Einstellungsprofil erforderlich.");
            info.ArgumentList.Add("/RENMEVIKPREFERENCES=" + Path.GetFullPath(preferences));
        }
        return info;
    }
}
