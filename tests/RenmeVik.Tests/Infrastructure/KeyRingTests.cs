using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Tests.Infrastructure;

/// <summary>
/// A private D-Bus session bus with an unlocked gnome-keyring for this test process, as a Linux desktop session has
/// them. GLib reads DBUS_SESSION_BUS_ADDRESS from the native environment, which Environment.SetEnvironmentVariable does
/// not change on Linux, so the address is set with setenv (and restored on dispose); the collection runs alone, after
/// the parallel ones, so no other test sees it. The bus has no service folders: nothing is started on demand and no
/// unlock prompt can be waited for. Missing programs are reported as a failure, not skipped.
/// </summary>
public sealed class DesktopKeyRing : IDisposable
{
    public const string Name = "Desktop key ring";
    private const string Variable = "DBUS_SESSION_BUS_ADDRESS", Install = "apt-get install -y --no-install-recommends libsecret-1-0 gnome-keyring dbus";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly string folder = Directory.CreateTempSubdirectory("renmevik-keyring-").FullName;
    private readonly List<Process> daemons = [];
    private readonly StringBuilder log = new();
    private readonly string? previousManaged = Environment.GetEnvironmentVariable(Variable), previousNative = Marshal.PtrToStringUTF8(getenv(Variable));
    private bool addressSet;

    /// <summary>Why the key ring could not be started, or null when it runs.</summary>
    public string? Problem { get; }

    public DesktopKeyRing()
    {
        try { Problem = Start(); }
        catch (Exception ex) { Problem = ex.Message; }
        if (Problem is not null) Problem = $"Desktop key ring not available ({Problem}). Install: {Install}\n{log}";
    }

    private string? Start()
    {
        if (!NativeLibrary.TryLoad("libsecret-1.so.0", out _)) return "libsecret-1.so.0 missing";
        var config = Path.Combine(folder, "bus.conf");
        File.WriteAllText(config, """
            <busconfig>
              <type>session</type>
              <listen>unix:tmpdir=/tmp</listen>
              <auth>EXTERNAL</auth>
              <policy context="default"><allow send_destination="*" eavesdrop="true"/><allow eavesdrop="true"/><allow own="*"/></policy>
            </busconfig>
            """);
        var bus = Daemon("dbus-daemon", ["--config-file=" + config, "--nofork", "--print-address=1"], null);
        var address = bus.StandardOutput.ReadLineAsync().WaitAsync(Wait).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(address)) return "dbus-daemon printed no address";

        // The daemon keeps its keyrings and control socket under the folder; "--unlock" creates the "login" collection
        // from the password on stdin, and gnome-keyring makes it the default one that libsecret stores into.
        var keyring = Daemon("gnome-keyring-daemon", ["--foreground", "--unlock", "--components=secrets"], address);
        keyring.StandardInput.Write("renmevik-test");
        keyring.StandardInput.Close();
        var stop = Stopwatch.StartNew();
        while (!Run("dbus-send", ["--session", "--print-reply", "--dest=org.freedesktop.secrets", "/org/freedesktop/secrets",
                   "org.freedesktop.Secret.Service.ReadAlias", "string:default"], address).Contains("/collection/login"))
        {
            if (keyring.HasExited) return "gnome-keyring-daemon ended with " + keyring.ExitCode;
            if (stop.Elapsed > Wait) return "gnome-keyring-daemon offered no unlocked default collection in time";
            Thread.Sleep(100);
        }
        Environment.SetEnvironmentVariable(Variable, address);
        addressSet = setenv(Variable, address, 1) == 0;
        return addressSet ? null : "setenv failed";
    }

    private ProcessStartInfo Info(string program, string[] arguments, string? address)
    {
        var info = new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var name in new[] { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME", "XDG_RUNTIME_DIR" })
            info.Environment[name] = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        info.Environment.Remove("DISPLAY");
        info.Environment.Remove("WAYLAND_DISPLAY");
        if (address is null) info.Environment.Remove(Variable); else info.Environment[Variable] = address;
        return info;
    }

    private Process Daemon(string program, string[] arguments, string? address)
    {
        var process = Process.Start(Info(program, arguments, address))!;
        daemons.Add(process);
        process.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(program + ": " + line.Data); };
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Runs a short program with a bounded wait and returns its output (empty when it did not answer).</summary>
    private string Run(string program, string[] arguments, string address)
    {
        using var process = Process.Start(Info(program, arguments, address))!;
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(5000)) { process.Kill(); process.WaitForExit(5000); return ""; }
        return output.Result + error.Result;
    }

    public void Dispose()
    {
        if (addressSet)
        {
            if (previousNative is null) unsetenv(Variable); else setenv(Variable, previousNative, 1);
            Environment.SetEnvironmentVariable(Variable, previousManaged);
        }
        foreach (var process in Enumerable.Reverse(daemons))
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
        Directory.Delete(folder, recursive: true);
    }

    [DllImport("libc", EntryPoint = "getenv")] private static extern nint getenv(string name);
    [DllImport("libc", EntryPoint = "setenv")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc", EntryPoint = "unsetenv")] private static extern int unsetenv(string name);
}

[CollectionDefinition(DesktopKeyRing.Name, DisableParallelization = true)]
public sealed class DesktopKeyRingCollection : ICollectionFixture<DesktopKeyRing>;

[Collection(DesktopKeyRing.Name)]
public class KeyRingTests(DesktopKeyRing keyRing) : LedgerFolder
{
    [Fact]
    public async Task RememberedKeyOpensTheLedgerWithoutItsKeyFileAndIsListedUntilForgotten()
    {
        Assert.True(keyRing.Problem is null, keyRing.Problem);
        string path = PathOf("geheim.ledger"), keyFile = PathOf("geheim.ledgerkey"), fingerprint;
        // Created with "Schlüssel merken" as the program does: the new key goes to the key file and the key ring.
        using (var created = await OpenAsync(new(LedgerOpenMode.CreateNew, path, keyFile, true, null, true)))
        {
            Assert.True(created.IsKeyRemembered);
            fingerprint = created.KeyFingerprint;
            await new WorkspaceService(new SqliteWorkspaceStore(created.Database)).CreateCompanyAsync("Geheim GmbH");
        }
        // Without the key file the key comes from the key ring.
        File.Delete(keyFile);
        using (var reopened = await OpenAsync(new(LedgerOpenMode.OpenExisting, path, null)))
        {
            Assert.Equal(fingerprint, reopened.KeyFingerprint);
            Assert.Equal(["Geheim GmbH"], await CompanyNamesAsync(reopened.Database));
        }

        // The key catalog as the KeyCatalogWindow uses it lists the ledger under its file name and forgets it.
        var catalog = new KeyCatalogService(new LinuxLedgerKeyStore(path));
        var listing = await catalog.ListAsync();
        var entry = Assert.Single(listing.Entries);
        Assert.Equal((path, "geheim", fingerprint, true, 0), (entry.LedgerPath, entry.DisplayName, entry.Fingerprint, entry.FileExists, listing.DamagedEntries));
        await catalog.ForgetAsync(path);
        Assert.Empty((await catalog.ListAsync()).Entries);
        await Assert.ThrowsAsync<InvalidDataException>(() => Files.OpenAsync(new(LedgerOpenMode.OpenExisting, path, null)));
    }
}
