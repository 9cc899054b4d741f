/*
 * Reads chart files from, and exports them to, paths the user chose, with ConfigurationJson doing
 * the conversion. Reading bounds the size, hashes the exact bytes and turns JSON failures into
 * InvalidDataException; exporting writes to a path that must not exist yet and flushes it to disk.
 */
using RenmeVik.Application.Configuration;
using RenmeVik.Domain.Configuration;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Configuration;

/// <summary>
/// Chart files in the GDesk JSON form. The document hash is the SHA-256 of the file's exact bytes;
/// exports never overwrite an existing file.
/// </summary>
public sealed class LocalConfigurationFiles : IConfigurationFiles
{
    public async Task<ChartDocument> ReadChartAsync(string path, CancellationToken ct)
    {
        // Normalised with .json as the expected extension before opening.
        path = LocalFilePaths.Normalize(path, ".json");
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length is < 2 or > 16_777_216) throw new InvalidDataException("Die Kontenplan-Datei muss zwischen 2 Byte und 16 MiB groß sein.");
        var bytes = new byte[file.Length];
        await file.ReadExactlyAsync(bytes, ct);
        // The hash covers the bytes as read, not the re-serialised definition.
        try { return new ChartDocument(ConfigurationJson.ReadChart(bytes), ConfigurationJson.Hash(bytes)); }
        catch (System.Text.Json.JsonException e) { throw new InvalidDataException("Die Datei ist kein gültiger GDesk-Kontenplan.", e); }
    }

    public async Task ExportChartAsync(string path, ChartDefinition definition, CancellationToken ct)
    {
        // NewFile yields the full target path; CreateNew below still refuses a file that appears
        // in the meantime.
        var full = LocalFilePaths.NewFile(path, ".json");
        var bytes = ConfigurationJson.ChartBytes(definition);
        // Only a file this call created is deleted on failure, so a CreateNew clash never removes
        // someone else's file.
        var created = false;
        try
        {
            await using var stream = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            created = true;
            await stream.WriteAsync(bytes, ct);
            await stream.FlushAsync(ct);
            stream.Flush(flushToDisk: true);
        }
        catch { if (created) File.Delete(full); throw; }
    }
}
