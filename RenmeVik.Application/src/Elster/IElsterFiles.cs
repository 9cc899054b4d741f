/*
 * Writes text content to a new file at a path.
 */
namespace RenmeVik.Application.Elster;
public interface IElsterFiles
{ Task WriteNewAsync(string path,string content,CancellationToken ct); }
