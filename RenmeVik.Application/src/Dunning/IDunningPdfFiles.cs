/*
 * Writes PDF bytes to a new file at a path.
 */
namespace RenmeVik.Application.Dunning;

public interface IDunningPdfFiles
{ Task WritePdfNewAsync(string path,ReadOnlyMemory<byte> content,
    CancellationToken ct); }
