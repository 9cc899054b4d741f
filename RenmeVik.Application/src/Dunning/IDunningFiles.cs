/*
 * Writes HTML text to a new file at a path.
 */
namespace RenmeVik.Application.Dunning;

public interface IDunningFiles
{ Task WriteNewAsync(string path,string html,CancellationToken ct); }
