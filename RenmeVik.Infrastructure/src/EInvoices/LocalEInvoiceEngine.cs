/*
 * Runs a local Java tool on invoice bytes after checking that the tool bundle on disk matches a
 * pinned manifest. RunAsync accepts only known modes and calls VerifyAsync on every run. It then
 * starts Java with a fixed argument list, writes the input to standard input, reads standard
 * output up to a limit while discarding standard error, and parses the XML reply into an
 * EInvoiceEngineResult. One linked timeout covers writing, waiting and reading. On any failure,
 * the process tree is killed and awaited before the original exception is rethrown.
 */
namespace RenmeVik.Infrastructure.EInvoices;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using RenmeVik.Infrastructure.Software;

public sealed class LocalEInvoiceEngine : ILocalEInvoiceEngine
{
    /// <summary>
    /// Full path of the bundle directory. Every manifest asset must resolve strictly below it.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Applied per run through CancelAfter. The default is 75 seconds.
    /// </summary>
    private readonly TimeSpan timeout;
    public const string ManifestSha256 = "9322B7A28EEC514383A803A17D55622287B9DA37A1079146E7ABD5AFDB1222E9";
    public string Rules =>
        "KoSIT 1.6.3 / XRechnung 3.0.2 Bundle 2026-08-31 (CEN 1.3.16); " +
        "Mustang 2.26.0 / ZUGFeRD 2.5.2 / veraPDF; " +
        (OperatingSystem.IsLinux() ? "lokales OpenJDK ab 21" : "Temurin 25.0.4.1") +
        "; RenmeVik Pipe-Adapter 3";
    /// <summary>
    /// Reports the manifest hash, so the value identifies the whole pinned asset list.
    /// </summary>
    public string RuleSetHash => ManifestSha256;

    public LocalEInvoiceEngine(
        string? root = null,
        TimeSpan? timeout = null)
    {
        // Normalised once so that the prefix check in VerifyAsync compares like with like. A
        // relative root resolves against the current directory.
        this.root = Path.GetFullPath(
            root ?? Path.Combine(AppContext.BaseDirectory, "EInvoiceTools"));
        this.timeout = timeout ?? TimeSpan.FromSeconds(75);
    }
    /// <summary>
    /// Sha256 is compared against Convert.ToHexString output, which is upper case, so a lower-case
    /// entry never matches.
    /// </summary>
    private sealed record Asset(string Path, string Sha256);
    internal async Task VerifyAsync(CancellationToken ct)
    {
        var manifest = await File.ReadAllBytesAsync(
            Path.Combine(root, "manifest.json"),
            ct);
        // The raw manifest bytes are hashed before parsing, so the asset list itself cannot be
        // changed without failing here.
        if (SafeInvoiceXml.Hash(manifest) != ManifestSha256)
        {
            throw new IOException("Prüfpaketmanifest verändert.");
        }
        var assets = JsonSerializer.Deserialize<Asset[]>(manifest)
            ?? throw new IOException("Prüfpaketmanifest fehlt.");
        // Case handling follows the platform's usual file system behaviour.
        var pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        foreach (var asset in assets)
        {
            // On Linux a system Java runtime is used, so bundled java/ entries are not hashed.
            if (OperatingSystem.IsLinux()
                && asset.Path.StartsWith("java/", StringComparison.Ordinal))
            {
                continue;
            }
            var path = Path.GetFullPath(Path.Combine(root, asset.Path));
            // The appended separator stops a sibling directory sharing the prefix from passing.
            // For example, with root /a/Tools, the asset "../x" resolves to /a/x and is rejected.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, pathComparison))
            {
                throw new IOException("Ungültiger Prüfpaketpfad.");
            }
            // FileShare.Read lets other readers in but keeps writers out while the file is hashed.
            await using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            if (Convert.ToHexString(
                await SHA256.HashDataAsync(file, ct)) != asset.Sha256)
            {
                throw new IOException("Lokales Prüfwerkzeug oder Regeldatei verändert.");
            }
        }
        // Forward slashes are converted so entries match the form returned by GetRelativePath.
        var expected = assets.Select(
            x => x.Path.Replace('/', Path.DirectorySeparatorChar))
            .ToHashSet(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(
            root,
            "*",
            SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(root, file);
            // Only the manifest, .java sources and files under xrechnung/docs are exempt. Any
            // other unlisted file fails the check.
            if (relative is not "manifest.json"
                && !relative.EndsWith(".java", StringComparison.OrdinalIgnoreCase)
                && !relative.StartsWith(
                    $"xrechnung{Path.DirectorySeparatorChar}docs{Path.DirectorySeparatorChar}",
                    StringComparison.OrdinalIgnoreCase)
                && !expected.Contains(relative))
            {
                throw new IOException("Unbekannte Datei im Prüfpaket.");
            }
        }
    }
    public async Task<EInvoiceEngineResult> RunAsync(string mode, byte[] bytes, CancellationToken ct)
    {
        // Modes are checked before any disk or process work. The same mode string is passed on to
        // the Java class.
        if (mode is not ("extract" or "zugferd" or "xrechnung" or "combine" or "chart-text"))
        {
            throw new ArgumentException("Unbekannter Prüfmodus.");
        }
        await VerifyAsync(ct);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancel.CancelAfter(timeout);
        var javaLinux = OperatingSystem.IsLinux();
        var java = javaLinux
            ? FlatpakEnvironment.IsActive ? "/app/jre/bin/java" : "/usr/bin/java"
            : Path.Combine(root, "java", "bin", "java.exe");
        if (javaLinux && !File.Exists(java))
        {
            throw new FileNotFoundException(
                FlatpakEnvironment.IsActive
                    ? "Die mitgelieferte Java-Laufzeit fehlt. Bitte das GDesk-Flatpak prüfen."
                    : "Für diesen Vorgang wird OpenJDK ab Version 21 benötigt.");
        }
        var nullDevice = javaLinux ? "/dev/null" : "NUL";
        var startInfo = new ProcessStartInfo(java)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = root
        };
        // These variables would let the environment inject JVM options or a classpath, so only the
        // arguments below take effect.
        foreach (var variable in new[]
        {
            "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "_JAVA_OPTIONS", "CLASSPATH"
        })
        {
            startInfo.Environment.Remove(variable);
        }
        if (javaLinux)
        {
            startInfo.ArgumentList.Add("-XX:-DumpReplayDataOnError");
            startInfo.ArgumentList.Add("-XX:-CreateCoredumpOnCrash");
            startInfo.ArgumentList.Add("-XX:TieredStopAtLevel=1");
        }
        // The classpath is root plus one jar, chosen by mode together with the entry class. The
        // temp directory and error file point at the null device.
        foreach (var argument in new[]
        {
            "-Xmx768m",
            "-XX:-HeapDumpOnOutOfMemoryError",
            "-XX:-UsePerfData",
            $"-XX:ErrorFile={nullDevice}",
            $"-Djava.io.tmpdir={nullDevice}",
            "-Djava.awt.headless=true",
            "-Dfile.encoding=UTF-8",
            "-Djavax.xml.accessExternalDTD=",
            "-Djavax.xml.accessExternalSchema=file,jar:file",
            "-cp",
            root + Path.PathSeparator + Path.Combine(
                root,
                mode == "xrechnung" ? "kosit-1.6.3.jar" : "mustang-2.26.0.jar"),
            mode == "xrechnung" ? "LedgerXRechnungBridge" : "LedgerInvoiceBridge",
            mode,
            root
        })
        {
            startInfo.ArgumentList.Add(argument);
        }
        using var process = Process.Start(startInfo)
            ?? throw new IOException("Prüfwerkzeug konnte nicht starten.");
        try
        {
            const int maximum = 32 * 1024 * 1024;
            // Both readers start before stdin is written. Otherwise a child that fills its output
            // pipe while still reading input would deadlock with this writer.
            var outputTask = ReadBoundedAsync(process.StandardOutput, maximum, cancel.Token);
            var errorTask = DrainAsync(process.StandardError, cancel.Token);
            await process.StandardInput.BaseStream.WriteAsync(bytes, cancel.Token);
            // Closing stdin signals end of input to the child.
            process.StandardInput.Close();
            await process.WaitForExitAsync(cancel.Token);
            await errorTask;
            var output = await outputTask;
            if (process.ExitCode != 0)
            {
                throw new IOException(
                    "Prüfwerkzeug ohne vollständiges Ergebnis beendet.");
            }
            // accepted is true only for the exact value "true". completed counts as true unless
            // the attribute says "false".
            var node = LocalEInvoiceProcessor.ReadEngineXml(Encoding.UTF8.GetBytes(output)).Root!;
            byte[] Read(string name) => Convert.FromBase64String(
                node.Element(name)?.Value ?? "");
            return new EInvoiceEngineResult(
                node.Attribute("accepted")?.Value == "true",
                Read("report"),
                Read("xml"),
                Read("metadata"),
                Encoding.UTF8.GetString(Read("name")),
                node.Attribute("completed")?.Value != "false");
        }
        catch (Exception exception)
        {
            // The child is killed and awaited so a timed-out or failed run leaves no running tool
            // behind.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            await process.WaitForExitAsync(CancellationToken.None);
            // Rethrows with the original stack trace kept.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }

    /// <summary>
    /// Counts characters, not bytes. With maximum 33,554,432, the read that would push the total
    /// past that limit throws before anything is appended.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(
        StreamReader reader,
        int maximum,
        CancellationToken ct)
    {
        var text = new StringBuilder();
        var buffer = new char[8192];
        int count;
        while ((count = await reader.ReadAsync(buffer, ct)) != 0)
        {
            if (text.Length + count > maximum)
            {
                throw new IOException("Prüfbericht zu groß.");
            }
            text.Append(buffer, 0, count);
        }
        return text.ToString();
    }

    /// <summary>
    /// Reads and discards standard error so the child never blocks on a full error pipe.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[8192];
        while (await reader.ReadAsync(buffer, ct) != 0)
        {
        }
    }
}
