/*
 * Writes text as UTF-8 into a new file at the path LocalFilePaths.NewFile gives for a .txt
 * extension; CreateNew refuses an existing file and Flush(true) pushes the bytes to disk.
 */
using System.IO;
using System.Text;
using RenmeVik.Application.Elster;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Elster;

public sealed class LocalElsterFiles : IElsterFiles
{
    public async Task WriteNewAsync(string path, string content, CancellationToken ct)
    {
        var target = LocalFilePaths.NewFile(path, ".txt");
        var created = false;
        try
        {
            await using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // Set only once the file exists, so a failed CreateNew never deletes a file this call
            // did not create.
            created = true;
            await file.WriteAsync(Encoding.UTF8.GetBytes(content), ct);
            await file.FlushAsync(ct);
            file.Flush(true);
        }
        catch
        {
            if (created)
            {
                File.Delete(target);
            }

            throw;
        }
    }
}
