/*
 * Writes byte content to a file at a path.
 */
namespace RenmeVik.Application.Vat;

public interface IVatXmlFiles
{
    Task WriteAsync(string path,ReadOnlyMemory<byte> bytes,CancellationToken ct);
}
