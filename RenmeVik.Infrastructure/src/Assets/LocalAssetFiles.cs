/*
 * Writes text as UTF-8 to a new .txt path from LocalFilePaths.NewFile, and fails instead of
 * overwriting an existing file.
 */
using RenmeVik.Application.Assets;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Assets;

/// <summary>Eigenständige Kopie; vorhandene Dateien werden nie überschrieben.</summary>
public sealed class LocalAssetFiles : IAssetFiles
{
    public async Task WriteNewAsync(string path, string content, CancellationToken ct)
    {
        var full = LocalFilePaths.NewFile(path, ".txt");
        var created = false;
        try
        {
            await using var stream = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // This is set only once CreateNew has succeeded, so a failed write deletes only a file
            // this call created and never one that was already there.
            created = true;
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(content), ct);
            await stream.FlushAsync(ct);
            stream.Flush(flushToDisk: true);
        }
        catch { if (created) File.Delete(full); throw; }
    }
}
