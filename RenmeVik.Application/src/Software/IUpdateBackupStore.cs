/*
 * Lists update backups and deletes one by id together with a snapshot string.
 */
namespace RenmeVik.Application.Software;

public interface IUpdateBackupStore
{
    Task<IReadOnlyList<UpdateBackup>> ListAsync(CancellationToken ct=default);
    Task<UpdateBackupDeletion> DeleteAsync(string id,string snapshot,
        CancellationToken ct=default);
}
