/*
 * Reads a stored consent receipt, which may be null, and writes a receipt.
 */
namespace RenmeVik.Application.Software;

public interface IConsentStore
{
    Task<ConsentReceipt?> ReadAsync(CancellationToken ct);
    Task WriteAsync(ConsentReceipt receipt,CancellationToken ct);
}
