/*
 * Holds update credentials, with a synchronous presence check plus read, save and clear.
 */
namespace RenmeVik.Application.Software;

public interface IUpdateAccessStore
{
    bool HasCredentials{get;}

    Task<UpdateCredentials> ReadAsync(CancellationToken ct);
    Task SaveAsync(UpdateCredentials credentials,CancellationToken ct);
    Task ClearAsync(CancellationToken ct);
}
