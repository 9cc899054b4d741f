/*
 * Generates a result from invoice data and template bytes. Writing PDF bytes to a new file is a
 * separate call.
 */
namespace RenmeVik.Application.Invoices;
public interface IZugferdInvoiceFiles
{
    Task<ZugferdGenerated> GenerateAsync(ZugferdData data,
        ReadOnlyMemory<byte> template,CancellationToken ct);
    Task WriteNewAsync(string path,ReadOnlyMemory<byte> pdf,CancellationToken ct);
}
