/*
 * Lists update backups and deletes one only after explicit confirmation, delegating both
 * operations to the backup store.
 */
namespace RenmeVik.Application.Software;

public sealed record UpdateBackup(string Id, string? BaseVersion, string TargetVersion, DateTimeOffset CreatedUtc, long Bytes, bool CanDelete, string Status, string? Snapshot);

public sealed record UpdateBackupDeletion(long Bytes, int Files);

public sealed class UpdateBackupCleanupService
{
    private readonly IUpdateBackupStore store;

    public UpdateBackupCleanupService(IUpdateBackupStore store) => this.store = store;

    public Task<IReadOnlyList<UpdateBackup>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);

    /// <summary>
    /// This method is not async, so a failed guard throws from the call itself rather than from the
    /// returned task. Missing confirmation, a backup that cannot be deleted, or an empty snapshot
    /// all fail.
    /// </summary>
    public Task<UpdateBackupDeletion> DeleteAsync(UpdateBackup backup, bool confirmed, CancellationToken ct = default)
    {
        if (!confirmed || !backup.CanDelete || string.IsNullOrEmpty(backup.Snapshot))
            throw new InvalidOperationException("Abgeschlossene Programmsicherung auswählen und die endgültige Entfernung ausdrücklich bestätigen.");
        return store.DeleteAsync(backup.Id, backup.Snapshot, ct);
    }
}
