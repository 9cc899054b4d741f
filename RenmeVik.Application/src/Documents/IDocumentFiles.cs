/*
 * Reads an input document from a path and exports raw bytes to a path.
 */
namespace RenmeVik.Application.Documents;

public interface IDocumentFiles
{
    Task<DocumentInput> ReadAsync(string path,CancellationToken ct);
    Task ExportAsync(string path,byte[] content,CancellationToken ct);
}
