/*
 * Writes a byte payload to a new file at a path.
 */
namespace RenmeVik.Application.Datev;
public interface IDatevFiles
{ Task WriteNewAsync(string path,byte[] content,CancellationToken ct); }
