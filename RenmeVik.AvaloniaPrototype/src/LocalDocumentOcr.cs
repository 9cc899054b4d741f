/*
 * Runs the external tesseract program over each page of a stored document and returns the
 * recognised text page by page. ReadAsync first checks that German and English language data
 * exist. It then renders each page to PNG and passes it to RunTesseractAsync. That method feeds
 * the input and collects the output at the same time, and kills the process on cancellation or
 * oversized output. A four-minute limit, a page cap and size caps bound the work, and hitting a
 * limit raises ReceiptRecognitionException.
 */
using System.Diagnostics;
using System.Text;

using RenmeVik.Application.Documents;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.Software;

namespace RenmeVik.AvaloniaPrototype;

internal static class LocalDocumentOcr
{
    /// <summary>
    /// Reaching more pages rejects the whole document rather than truncating it; the check runs as
    /// soon as the first render reports the page count.
    /// </summary>
    private const int MaximumPages = 20;
    private const int MaximumTextCharacters = 100_000;
    private const int MaximumOutputBytes = 400_000;

    internal static async Task<IReadOnlyList<ReceiptPage>> ReadAsync(
        OriginalDocument original,
        IProgress<(int Index, int Total)>? progress,
        CancellationToken ct)
    {
        // Adds a four-minute limit for the whole document on top of the caller's token; the catch
        // below tells the two apart by whether the caller's token was cancelled.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        overall.CancelAfter(TimeSpan.FromMinutes(4));
        var token = overall.Token;
        try
        {
            // The language list arrives one name per line; entries are trimmed so stray carriage
            // returns do not spoil the exact match on deu and eng.
            var availableLanguages = (await RunTesseractAsync(["--list-langs"], null, 16_384, token))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!availableLanguages.Contains("deu") || !availableLanguages.Contains("eng"))
            {
                throw new ReceiptRecognitionException(FlatpakEnvironment.IsActive
                    ? "Die mitgelieferten OCR-Sprachdaten für Deutsch und Englisch fehlen. Bitte das GDesk-Flatpak prüfen."
                    : "Die OCR-Sprachpakete fehlen. Bitte die Tesseract-Sprachpakete für Deutsch und Englisch installieren.");
            }

            var pages = new List<ReceiptPage>();
            var bytes = original.CopyContent();
            // Starts at one and is replaced by the renderer's count after each render, so a
            // three-page PDF renders index 0, learns pageCount 3 and then continues with indexes 1
            // and 2.
            var pageCount = 1;
            for (var index = 0; index < pageCount; index++)
            {
                token.ThrowIfCancellationRequested();
                var image = DocumentPreviewRenderer.RenderForOcr(bytes, original.MediaType, index);
                ReadOnlyMemory<byte> pngBytes;
                // The rendered image is disposed as soon as its PNG encoding exists; only the
                // encoded bytes are kept for Tesseract.
                using (image.Image)
                {
                    token.ThrowIfCancellationRequested();
                    pageCount = image.PageCount;
                    if (pageCount > MaximumPages)
                        throw new ReceiptRecognitionException($"Die Texterkennung verarbeitet bis zu {MaximumPages} Seiten pro Beleg.");
                    progress?.Report((index + 1, pageCount));
                    using var stream = new MemoryStream();
                    image.Image.Save(stream, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
                    // Slices the stream's internal buffer to the written length instead of copying
                    // it.
                    pngBytes = stream.GetBuffer().AsMemory(0, (int)stream.Length);
                }

                token.ThrowIfCancellationRequested();
                // With stdin and stdout, Tesseract reads the PNG from standard input and writes
                // its text to standard output; output beyond MaximumOutputBytes aborts the
                // document.
                var ocrText = await RunTesseractAsync([
                        "stdin",
                        "stdout",
                        "-l", "deu+eng",
                        "--oem", "1",
                        "--psm", "3",
                        "--dpi", "300",
                        "-c", "debug_file=/dev/null"
                    ],
                    pngBytes,
                    MaximumOutputBytes,
                    token);
                // Drops control characters except tab, newline and carriage return, then trims,
                // before the character limit is applied.
                var rawText = new string(ocrText.Where(
                    c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray()).Trim();
                if (rawText.Length > MaximumTextCharacters)
                    throw new ReceiptRecognitionException("Der erkannte Text überschreitet die Seitengrenze.");
                pages.Add(new ReceiptPage(index + 1, "OCR Deutsch/Englisch", rawText));
            }

            return pages;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the internal time limit fired; a cancellation by the caller passes
            // through unchanged as OperationCanceledException.
            throw new ReceiptRecognitionException("Die Texterkennung hat das Zeitlimit für diesen Beleg erreicht.");
        }
    }

    private static async Task<string> RunTesseractAsync(
        string[] arguments,
        ReadOnlyMemory<byte>? input,
        int maxOutput,
        CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "tesseract",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // Caps the OpenMP threads Tesseract uses at two.
        startInfo.Environment["OMP_THREAD_LIMIT"] = "2";

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new ReceiptRecognitionException("Die Texterkennung konnte nicht gestartet werden.");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Cancelling limit, whether through the caller's token or through ReadOutputAsync on
        // overflow, kills the process tree.
        using var reg = limit.Token.Register(() => StopProcess(process));

        var output = ReadOutputAsync(process.StandardOutput.BaseStream, maxOutput, limit);
        var error = process.StandardError.ReadToEndAsync();
        var writer = WriteInputAsync(process, input, ct);

        // Standard output, standard error and standard input are served together so that no pipe
        // fills up and stalls Tesseract; the continuation keeps a failed input write from failing
        // this wait, which leaves the exit code to decide.
        await Task.WhenAll(output, error, writer.ContinueWith(_ => { }));
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new ReceiptRecognitionException("Die Texterkennung konnte diesen Beleg nicht verarbeiten.");
        return await output;
    }

    private static async Task<string> ReadOutputAsync(Stream source, int maximum, CancellationTokenSource limit)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8 * 1024];
        int count;
        while ((count = await source.ReadAsync(chunk, limit.Token)) != 0)
        {
            // Reading in 8 KiB chunks, this fires as soon as the total would pass the maximum, for
            // example 16,384 bytes for the language list, and cancelling limit stops the process.
            if (buffer.Length + count > maximum)
            {
                limit.Cancel();
                throw new ReceiptRecognitionException("Der erkannte Text überschreitet die Seitengrenze.");
            }
            buffer.Write(chunk, 0, count);
        }

        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static async Task WriteInputAsync(Process process, ReadOnlyMemory<byte>? input, CancellationToken ct)
    {
        // Disposing the input stream closes the pipe so Tesseract sees end of input; with no input
        // it is closed at once.
        using var writer = process.StandardInput;
        if (input.HasValue) await writer.BaseStream.WriteAsync(input.Value, ct);
    }

    private static void StopProcess(Process process)
    {
        // Exceptions from a process that has already exited or cannot be accessed are ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
