/*
 * Stores user chart definitions as separate JSON files in one folder, each named by a fresh id.
 * LoadAsync scans that folder and reads every id-named file through ReadAsync; SaveAsync stages
 * the bytes in a hidden partial file, forces them to disk and then moves them to the new name;
 * DeleteAsync rehashes the current bytes before removing the file. Every read goes through
 * ReadBytesAsync, which enforces existence and a size range.
 */
using RenmeVik.Application.Configuration;
using RenmeVik.Domain.Configuration;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Configuration;

/// <summary>
/// Own chart frameworks kept outside the ledger, one GDesk JSON file per chart named by its id
/// ("N" format). A saved file is never rewritten; deleting needs the hash the caller has seen.
/// </summary>
public sealed class LocalChartLibrary(string directory) : IChartLibraryStore
{
    /// <summary>
    /// Normalised once, so every path built by PathFor lies in the same folder.
    /// </summary>
    private readonly string directory = LocalFilePaths.Normalize(directory);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, the same form LoadAsync parses back.
    /// </summary>
    private string PathFor(Guid id) => Path.Combine(directory, id.ToString("N") + ".json");

    public async Task<IReadOnlyList<SavedChart>> LoadAsync(CancellationToken ct)
    {
        // A missing folder means an empty library; SaveAsync creates it on first use.
        if (!Directory.Exists(directory)) return [];
        var charts = new List<SavedChart>();
        foreach (var file in Directory.GetFiles(directory, "*.json"))
        {
            // Checked once per file, so a long listing can be stopped between reads.
            ct.ThrowIfCancellationRequested();
            // Other files in the folder are not library entries.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id))
                charts.Add(await ReadAsync(id, ct));
        }
        // Culture-aware, case-ignoring order by label; the file order on disk plays no part.
        return charts.OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public async Task<SavedChart> ReadAsync(Guid id, CancellationToken ct)
    {
        var bytes = await ReadBytesAsync(id, ct);
        // The hash is taken of the same bytes just parsed, so it equals what DeleteAsync
        // recomputes while the file is unchanged.
        try { return new SavedChart(id, new ChartDocument(ConfigurationJson.ReadChart(bytes), ConfigurationJson.Hash(bytes))); }
        catch (System.Text.Json.JsonException e) { throw new InvalidDataException("Ein gespeicherter Kontenrahmen ist beschädigt.", e); }
    }

    public async Task<SavedChart> SaveAsync(ChartDefinition definition, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        // A new id on each call, so saving the same definition twice gives two entries.
        var id = Guid.NewGuid();
        var bytes = ConfigurationJson.ChartBytes(definition);
        var target = PathFor(id);
        // The leading dot and the .partial extension keep the staged file out of LoadAsync's
        // *.json scan.
        var staged = Path.Combine(directory, ".renmevik-chart-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            await using (var file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(bytes, ct);
                await file.FlushAsync(ct);
                // Forces the bytes to disk before the move, so a crash cannot leave a named entry
                // with missing content.
                file.Flush(flushToDisk: true);
            }
            // Last cancellation point; once the move has happened the save stands.
            ct.ThrowIfCancellationRequested();
            // overwrite: false makes an existing target throw instead of being replaced.
            File.Move(staged, target, overwrite: false);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
        return new SavedChart(id, new ChartDocument(definition, ConfigurationJson.Hash(bytes)));
    }

    public async Task DeleteAsync(Guid id, string expectedSha256, CancellationToken ct)
    {
        // A chart changed since the caller read it is kept.
        if (ConfigurationJson.Hash(await ReadBytesAsync(id, ct)) != expectedSha256)
            throw new InvalidDataException("Der Kontenrahmen wurde inzwischen geändert. Bitte neu laden; es wurde nichts entfernt.");
        // Cancellation after the hash check still leaves the file in place.
        ct.ThrowIfCancellationRequested();
        File.Delete(PathFor(id));
    }

    private async Task<byte[]> ReadBytesAsync(Guid id, CancellationToken ct)
    {
        var path = PathFor(id);
        if (!File.Exists(path)) throw new FileNotFoundException("Der Kontenrahmen ist in der lokalen Bibliothek nicht mehr vorhanden.");
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Accepts 2 bytes up to 16 MiB (16 × 1024 × 1024); anything else counts as damaged before
        // any bytes are read.
        if (file.Length is < 2 or > 16_777_216) throw new InvalidDataException("Ein gespeicherter Kontenrahmen ist beschädigt.");
        var bytes = new byte[file.Length];
        await file.ReadExactlyAsync(bytes, ct);
        return bytes;
    }
}
