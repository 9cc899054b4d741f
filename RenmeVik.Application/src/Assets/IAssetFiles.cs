/*
 * Takes the rendered asset schedule text and writes it to a new file at a path.
 */
namespace RenmeVik.Application.Assets;
public interface IAssetFiles
{ Task WriteNewAsync(string path,string content,CancellationToken ct); }
