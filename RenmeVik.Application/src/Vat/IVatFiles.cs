/*
 * Writes text content to a file at a path.
 */
namespace RenmeVik.Application.Vat;
public interface IVatFiles
{ Task WriteAsync(string path,string content,CancellationToken ct); }
