using System.Text;
using RenmeVik.Application.Vat;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Documents;

namespace RenmeVik.Infrastructure.Vat;

/// <summary>
/// Writes the UStVA audit report as UTF-8 text into a new .txt file; an existing file is never
/// overwritten, and a failed write leaves no partial file.
/// </summary>
public sealed class LocalVatFiles : IVatFiles
{
    public Task WriteAsync(string path, string content, CancellationToken ct)
        => new LocalDocumentFiles().ExportAsync(LocalFilePaths.NewFile(path, ".txt"), Encoding.UTF8.GetBytes(content), ct);
}

/// <summary>
/// Writes the prepared UStVA XML bytes unchanged into a new .xml file, under the same rules as
/// LocalVatFiles.
/// </summary>
public sealed class LocalVatXmlFiles : IVatXmlFiles
{
    public Task WriteAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken ct)
        => new LocalDocumentFiles().ExportAsync(LocalFilePaths.NewFile(path, ".xml"), bytes.ToArray(), ct);
}
