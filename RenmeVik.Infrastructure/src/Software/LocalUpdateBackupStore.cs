using System.Security.Cryptography;
using System.Text;
using RenmeVik.Application.Software;

namespace RenmeVik.Infrastructure.Software;

/// <summary>
/// The program backups an update leaves in the folder RenmeVik-UpdateBackups beside the program
/// folder, one sub-folder each with the replaced program's manifest.json. While the update marker
/// lies beside the program, no backup may be removed: it is needed to restore the program.
/// </summary>
public sealed class LocalUpdateBackupStore(string programDirectory, string version) : IUpdateBackupStore
{
    private string Root => Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(programDirectory)))!, "RenmeVik-UpdateBackups");
    private bool Pending => File.Exists(Path.Combine(programDirectory, ".renmevik-update-pending"));

    public Task<IReadOnlyList<UpdateBackup>> ListAsync(CancellationToken ct = default)
    {
        var list = new List<UpdateBackup>();
        if (Directory.Exists(Root))
            foreach (var folder in new DirectoryInfo(Root).GetDirectories().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                string? baseVersion;
                try { baseVersion = IncrementalUpdatePlan.Read(Path.Combine(folder.FullName, "manifest.json")).Version; }
                catch (Exception e) when (e is IOException or InvalidDataException or System.Text.Json.JsonException) { baseVersion = null; }
                var canDelete = !Pending && baseVersion is not null;
                var files = folder.GetFiles("*", SearchOption.AllDirectories);
                list.Add(new(folder.Name, baseVersion ?? "", version, new DateTimeOffset(folder.CreationTimeUtc, TimeSpan.Zero), files.Sum(x => x.Length), canDelete,
                    Pending ? "Aktualisierung nicht abgeschlossen – zur Wiederherstellung nötig" : canDelete ? "Abgeschlossen" : "Nicht zugeordnet",
                    canDelete ? Snapshot(folder) : null));
            }
        return Task.FromResult<IReadOnlyList<UpdateBackup>>(list);
    }

    public Task<UpdateBackupDeletion> DeleteAsync(string id, string snapshot, CancellationToken ct = default)
    {
        var folder = new DirectoryInfo(Path.Combine(Root, id));
        // The id must name a folder directly in the backup folder, and nothing in it may have
        // changed since the list was read.
        if (Pending || id.Length == 0 || Path.GetFileName(id) != id || !folder.Exists || Snapshot(folder) != snapshot)
            throw new InvalidOperationException("Die Programmsicherung hat sich geändert oder wird noch gebraucht. Liste neu einlesen.");
        ct.ThrowIfCancellationRequested();
        var files = folder.GetFiles("*", SearchOption.AllDirectories);
        var deletion = new UpdateBackupDeletion(files.Sum(x => x.Length), files.Length);
        folder.Delete(true);
        return Task.FromResult(deletion);
    }

    private static string Snapshot(DirectoryInfo folder) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
        folder.GetFiles("*", SearchOption.AllDirectories).Select(x => $"{Path.GetRelativePath(folder.FullName, x.FullName)}|{x.Length}|{x.LastWriteTimeUtc.Ticks}").Order(StringComparer.Ordinal)))));
}
