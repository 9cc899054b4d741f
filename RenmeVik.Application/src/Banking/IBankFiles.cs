/*
 * Reads a bank file at a path into raw bytes.
 */
namespace RenmeVik.Application.Banking;

public interface IBankFiles
{
    Task<byte[]> ReadAsync(string path,CancellationToken ct);
}
