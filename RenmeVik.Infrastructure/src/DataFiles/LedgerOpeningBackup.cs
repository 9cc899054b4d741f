/*
 * Copies a ledger database into a "Sicherungen" folder next to its data file and returns the path
 * of the copy. Each copy is named from the file's base name, a UTC timestamp to the millisecond
 * and a fresh GUID, so repeated backups get distinct names. I/O and permission failures are turned
 * into a LedgerFileException whose message says the file was not opened for editing.
 */
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Infrastructure.DataFiles;

internal static class LedgerOpeningBackup
{
    public static async Task<string> CreateAsync(LocalLedgerDatabase database, LedgerKey? key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string directory = Path.Combine(Path.GetDirectoryName(database.FilePath)!,
            "Sicherungen");
        string name = Path.GetFileNameWithoutExtension(database.FilePath)
                      + ".Backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",
                          System.Globalization.CultureInfo.InvariantCulture) + "Z-"
                      + Guid.NewGuid().ToString("N") + ".ledger";
        string destination = Path.Combine(directory, name);
        try
        {
            await LedgerFileSession.CopyAsync(database, key, destination, ct);
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The original exception is kept as the inner exception, and the caller gets a message
            // it can show to the user.
            throw new LedgerFileException(
                "Die automatische Öffnungssicherung konnte nicht erstellt werden. Die Datei wurde nicht zur Bearbeitung geöffnet. Speicherplatz und Schreibrechte im Ordner „Sicherungen“ neben der Datendatei prüfen.", ex);
        }
        finally
        {
            // Removes the ".session.lock" file beside the destination whether or not the copy
            // succeeded. Failures here are swallowed so they cannot replace the returned path or
            // the exception already being thrown.
            try { File.Delete(destination + ".session.lock"); }
            catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException) { }
        }
    }
}
