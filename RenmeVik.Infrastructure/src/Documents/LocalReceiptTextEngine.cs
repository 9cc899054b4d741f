/*
 * Extracts one text block per page from a receipt document using local helper processes. ReadAsync
 * first checks the receipt tool package against a hash-pinned manifest and has the e-invoice
 * engine check its own package, which supplies the Java runtime and jar. It then runs a Java
 * bridge in "inspect" mode, which returns the page texts as XML. Pages with too little text are
 * rendered to an image by the same bridge in "render" mode and passed through Tesseract OCR. Every
 * child process goes through RunAsync with piped stdin and stdout, an output cap and a 60-second
 * limit, all under an overall timeout that defaults to four minutes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.EInvoices;

namespace RenmeVik.Infrastructure.Documents;

public sealed class LocalReceiptTextEngine : IReceiptTextEngine
{
    /// <summary>
    /// Compared as an exact string against Convert.ToHexString output, so it must stay uppercase
    /// hex.
    /// </summary>
    public const string ManifestSha256 = "1BF84692D130C18066B18EB1FEFE384BF0D946B10B4591D540C302CD24A63E3F";
    /// <summary>
    /// Path is relative to root; Sha256 is uppercase hex of that file's content.
    /// </summary>
    private sealed record Asset(string Path, string Sha256);
    private readonly string root; private readonly string invoiceRoot; private readonly TimeSpan timeout;
    /// <summary>
    /// Roots are made full paths so that the prefix check in VerifyAsync compares like with like.
    /// </summary>
    public LocalReceiptTextEngine(string? root = null, string? invoiceRoot = null, TimeSpan? timeout = null)
    { this.root = Path.GetFullPath(root ?? Path.Combine(AppContext.BaseDirectory, "ReceiptTools")); this.invoiceRoot = Path.GetFullPath(invoiceRoot ?? Path.Combine(AppContext.BaseDirectory, "EInvoiceTools")); this.timeout = timeout ?? TimeSpan.FromMinutes(4); }

    /// <summary>
    /// The rotation reaches only the render step, so it affects OCR but not the PDF text layer.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptPage>> ReadAsync(OriginalDocument document, bool forceOcr, int clockwiseRotation, CancellationToken ct)
    {
        if (clockwiseRotation is not (0 or 90 or 180 or 270)) throw new DomainValidationException("Ungültige Drehung.");
        // The overall source is linked to the caller's token, so the first catch can tell a
        // timeout from caller cancellation, which still propagates as OperationCanceledException.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct); overall.CancelAfter(timeout);
        // IOExceptions other than ReceiptRecognitionException become a ReceiptRecognitionException
        // carrying the original as inner exception.
        try
        {
            // Both packages are checked on every call, before any process is started.
            await VerifyAsync(overall.Token);
            await new LocalEInvoiceEngine(invoiceRoot).VerifyAsync(overall.Token);
            var bytes = document.CopyContent();
            // Inspect runs with page 0 and angle 0 and gets the raw document on stdin.
            var analysis = LocalEInvoiceProcessor.ReadEngineXml(await JavaAsync("inspect", 0, 0, bytes, overall.Token));
            if (analysis.Root?.Name != "receipt") throw new IOException("Unvollständige Beleganalyse.");
            // A missing attribute is also rejected; only the exact value "false" passes.
            if (analysis.Root.Attribute("attached")?.Value != "false")
                throw new DomainValidationException("PDF enthält eingebettete Dateien. Unter E-Rechnungen strukturiert prüfen; diese werden bei der Belegerkennung nicht übergangen.");
            var analyzed = analysis.Root.Elements("page").ToArray();
            if (analyzed.Length is < 1 or > 20) throw new IOException("Beleganalyse: 1 bis 20 Seiten erforderlich.");
            var pages = new List<ReceiptPage>();
            for (var index = 0; index < analyzed.Length; index++)
            {
                overall.Token.ThrowIfCancellationRequested();
                // Each page element carries its text as Base64-encoded UTF-8.
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(analyzed[index].Value));
                if (text.Length > 100_000) throw new IOException("Belegtext überschreitet die Seitengrenze.");
                // A text layer with, say, 12 letters and digits is treated as a scan and sent to
                // OCR.
                var ocr = forceOcr || text.Count(char.IsLetterOrDigit) < 40;
                if (ocr)
                {
                    // Render takes a 1-based page number.
                    var image = await JavaAsync("render", index + 1, clockwiseRotation, bytes, overall.Token);
                    var start = Start(Path.Combine(root, "ocr", "tesseract.exe"), Path.Combine(root, "ocr"));
                    // Inherited Tesseract settings are removed so they cannot redirect the
                    // language data or config, and the thread count is pinned to 2.
                    foreach (var variable in new[] { "TESSDATA_PREFIX", "TESSERACT_CONFIG", "OMP_THREAD_LIMIT" }) start.Environment.Remove(variable);
                    start.Environment["OMP_THREAD_LIMIT"] = "2";
                    // The image arrives on stdin and text leaves on stdout, with German plus
                    // English models, LSTM engine mode 1 and automatic page segmentation 3.
                    foreach (var argument in new[] { "stdin", "stdout", "--tessdata-dir", Path.Combine(root, "ocr", "tessdata"), "-l", "deu+eng", "--oem", "1", "--psm", "3", "-c", "debug_file=NUL" })
                        start.ArgumentList.Add(argument);
                    text = Encoding.UTF8.GetString(await RunAsync(start, image, 400_000, overall.Token));
                }
                // Control characters other than tab and line breaks are dropped.
                text = new(text.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray());
                // Checked again because OCR output can be longer than the text layer it replaced.
                if (text.Length > 100_000) throw new IOException("Belegtext überschreitet die Seitengrenze.");
                pages.Add(new(index + 1, ocr ? "OCR Deutsch/Englisch" : "PDF-Textebene", text));
            }
            return pages;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ReceiptRecognitionException("Belegerkennung hat das Zeitlimit erreicht. Es wurde kein Entwurf angelegt. Weniger Seiten wählen oder manuell erfassen."); }
        catch (IOException ex) when (ex is not ReceiptRecognitionException)
        { throw new ReceiptRecognitionException("Belegerkennung nicht abgeschlossen. Datei kann beschädigt, geschützt oder zu groß sein, oder das lokale Werkzeugpaket fehlt bzw. ist verändert. Unterstützt: ungeschützte PDF/PNG/JPEG/TIFF bis 20 Seiten und 16 Megapixel je Bildseite. Original erhalten; keine Teilübernahme. Bei Bedarf manuell erfassen.", ex); }
    }

    /// <summary>
    /// The manifest's own bytes must match ManifestSha256 before its asset list is used. Each
    /// listed file must then match its hash, and any file under root that is not listed is
    /// rejected, apart from the manifest itself and .java sources.
    /// </summary>
    private async Task VerifyAsync(CancellationToken ct)
    {
        var manifestFile = Path.Combine(root, "manifest.json");
        var manifest = await File.ReadAllBytesAsync(manifestFile, ct);
        if (Convert.ToHexString(SHA256.HashData(manifest)) != ManifestSha256) throw new IOException("Belegerkennung: Paketmanifest verändert.");
        // A manifest whose JSON is the literal null gives null here and is rejected.
        var assets = JsonSerializer.Deserialize<Asset[]>(manifest) ?? throw new IOException("Belegerkennung: Paketmanifest fehlt.");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            var file = Path.GetFullPath(Path.Combine(root, asset.Path));
            // A path that resolves outside root, for example through "..", fails this prefix
            // check.
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ungültiger Werkzeugpfad.");
            expected.Add(file); await using var source = File.OpenRead(file);
            if (Convert.ToHexString(await SHA256.HashDataAsync(source, ct)) != asset.Sha256) throw new IOException("Belegerkennung: Werkzeug, Sprachdatei oder Lizenz verändert.");
        }
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            if (!expected.Contains(file) && file != Path.Combine(root, "manifest.json") && !file.EndsWith(".java", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unbekannte Datei im Belegerkennungspaket.");
    }
    /// <summary>
    /// The JVM comes from the e-invoice package and runs in root. Its classpath is the root folder
    /// plus the Mustang jar in invoiceRoot, and its output is capped at 64 MiB.
    /// </summary>
    private Task<byte[]> JavaAsync(string mode, int page, int angle, byte[] content, CancellationToken ct)
    {
        var start = Start(Path.Combine(invoiceRoot, "java", "bin", "java.exe"), root);
        // Inherited JVM option and classpath variables are removed so they cannot change how the
        // bridge runs.
        foreach (var variable in new[] { "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "_JAVA_OPTIONS", "CLASSPATH" }) start.Environment.Remove(variable);
        foreach (var argument in new[] { "-Xmx768m", "-XX:-HeapDumpOnOutOfMemoryError", "-XX:-UsePerfData", "-XX:ErrorFile=NUL", "-Djava.io.tmpdir=NUL", "-Djava.awt.headless=true", "-Dfile.encoding=UTF-8", "-Djavax.xml.accessExternalDTD=", "-cp", root + Path.PathSeparator + Path.Combine(invoiceRoot, "mustang-2.26.0.jar"), "LedgerReceiptBridge", mode, page.ToString(CultureInfo.InvariantCulture), angle.ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        return RunAsync(start, content, 64 * 1024 * 1024, ct);
    }
    private static ProcessStartInfo Start(string exe, string cwd) => new(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    /// <summary>
    /// Each run gets 60 seconds, linked to the caller's token, and a cancellation from either
    /// source kills the whole process tree.
    /// </summary>
    private static async Task<byte[]> RunAsync(ProcessStartInfo start, byte[] input, int maximum, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct); limit.CancelAfter(TimeSpan.FromSeconds(60));
        using var process = Process.Start(start) ?? throw new IOException("Lokale Belegerkennung konnte nicht starten.");
        using var stop = limit.Token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
        async Task<byte[]> Output()
        {
            using var raw = new MemoryStream(); var buffer = new byte[8192];
            int read;
            // Reads in 8 KiB chunks. With a 400,000-byte cap, 397,000 bytes held plus 8,192 read
            // gives 405,192, which cancels the run and throws.
            while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer.AsMemory(), limit.Token)) != 0)
            {
                if (raw.Length + read > maximum) { limit.Cancel(); throw new IOException("Belegerkennung: Ausgabegrenze überschritten."); }
                raw.Write(buffer, 0, read);
            }
            return raw.ToArray();
        }
        // Stderr is drained and discarded so the child cannot block on a full pipe.
        async Task Errors() { var chunk = new char[4096]; while (await process.StandardError.ReadAsync(chunk.AsMemory(), limit.Token) != 0) { } }
        // Closing stdin signals end of input, so the child can finish reading the document.
        async Task Write() { await process.StandardInput.BaseStream.WriteAsync(input, limit.Token); process.StandardInput.Close(); }
        // All three pipe tasks start before anything is awaited, so writing input and reading
        // output run at the same time.
        var output = Output(); var errors = Errors(); var write = Write();
        try
        {
            // A non-zero exit code is turned into a user-facing ReceiptRecognitionException.
            await Task.WhenAll(process.WaitForExitAsync(limit.Token), output, errors, write);
            if (process.ExitCode != 0) throw new ReceiptRecognitionException("Datei konnte nicht vollständig gelesen werden. Unterstützt: ungeschützte PDFs bis 20 Seiten, PNG/JPEG/TIFF bis 16 Megapixel je Seite. Beschädigte oder größere Dateien manuell erfassen. Original erhalten; kein Entwurf angelegt.");
            return await output;
        }
        catch { if (!process.HasExited) process.Kill(entireProcessTree: true); await process.WaitForExitAsync(CancellationToken.None); limit.Cancel(); try { await Task.WhenAll(output, errors, write); } catch { } ct.ThrowIfCancellationRequested(); throw; }
    }
}
