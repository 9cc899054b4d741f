using RenmeVik.Application.Datev;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Documents;

namespace RenmeVik.Infrastructure.Datev;

/// <summary>
/// Writes the finished EXTF bytes unchanged into a new .csv file; an existing file is never
/// overwritten, and a failed write leaves no partial file.
/// </summary>
public sealed class LocalDatevFiles : IDatevFiles
{
    public Task WriteNewAsync(string path, byte[] content, CancellationToken ct)
        => new LocalDocumentFiles().ExportAsync(LocalFilePaths.NewFile(path, ".csv"), content, ct);
}
