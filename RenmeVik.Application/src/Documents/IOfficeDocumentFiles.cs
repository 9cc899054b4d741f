/*
 * Writes a new file from template bytes and a map of field names to values.
 */
namespace RenmeVik.Application.Documents;

public interface IOfficeDocumentFiles
{
    Task WriteNewAsync(string path,ReadOnlyMemory<byte> template,
        IReadOnlyDictionary<string,string> fields,CancellationToken ct);
}
