/*
 * Reads a local document file into a DocumentInput after size and stability checks, and exports
 * bytes to a new local file that is removed again if writing does not finish. Both methods
 * normalize the path through LocalFilePaths.Normalize before touching the disk.
 */
namespace RenmeVik.Infrastructure.Documents;

using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.DataFiles;

public sealed class LocalDocumentFiles : IDocumentFiles
{
    public async Task<DocumentInput> ReadAsync(
        string path,
        CancellationToken ct)
    {
        path = LocalFilePaths.Normalize(path);
        await using var file = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        var length = file.Length;
        // Empty files and files over MaximumBytes are rejected before any buffer is allocated for
        // the content.
        if (length is <= 0 or > RenmeVik.Domain.Documents.OriginalDocument.MaximumBytes)
        {
            throw new DomainValidationException(
                "Belege müssen zwischen 1 Byte und 20 MiB groß sein.");
        }

        var bytes = new byte[(int)file.Length];
        await file.ReadExactlyAsync(bytes, ct);
        // ReadExactlyAsync reads the length taken above. If the file grew meanwhile, its current
        // Length no longer matches the position reached, and the import is refused.
        if (file.Position != file.Length)
        {
            throw new IOException(
                "Die Belegdatei wurde während des Imports verändert.");
        }

        return new DocumentInput(
            Path.GetFileName(path),
            bytes);
    }

    public async Task ExportAsync(
        string path,
        byte[] content,
        CancellationToken ct)
    {
        path = LocalFilePaths.Normalize(path);
        // The finally block deletes the file only when this call created it and did not finish. If
        // CreateNew throws because the target already exists, created stays false and that
        // existing file is left alone.
        var created = false;
        var complete = false;
        try
        {
            await using (var file = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                created = true;
                await file.WriteAsync(content, ct);
                await file.FlushAsync(ct);
                // FlushAsync empties the stream's buffer, and Flush(true) then asks the operating
                // system to write its own buffers to disk.
                file.Flush(true);
            }

            // This is set only after the stream has been disposed, so a failure while closing also
            // removes the partial file.
            complete = true;
        }
        finally
        {
            if (created && !complete)
            {
                File.Delete(path);
            }
        }
    }
}
