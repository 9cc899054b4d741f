/*
 * Validates user-chosen paths as absolute files on a local, non-network drive with an optional
 * required extension, and tests recorded path strings by text alone.
 */
namespace RenmeVik.Infrastructure.DataFiles;

public static class LocalFilePaths
{
    public static string Normalize(string path, string? extension = null)
    {
        // IsPathFullyQualified rejects relative and drive-relative forms such as "C:ledger"; UNC
        // paths and network drives are refused as well.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || new Uri(path).IsUnc || new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
            throw new ArgumentException("Bitte eine absolute Datei auf einem lokalen Laufwerk wählen.");
        string full = Path.GetFullPath(path);
        if (extension is not null && !string.Equals(Path.GetExtension(full), extension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Bitte eine Datei mit der Endung {extension} wählen.");
        return full;
    }
    public static string NewFile(string path, string extension)
    {
        string full = Normalize(path, extension);
        // An existing directory also counts as taken, and missing parent folders are created only
        // after this check.
        if (File.Exists(full) || Directory.Exists(full)) throw new LedgerFileException("Die Zieldatei existiert bereits. Bitte einen neuen Dateinamen wählen.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        return full;
    }
    public static bool HasRecordedLocalExtension(string path, IReadOnlyCollection<string> extensions)
    {
        // A pure string test with no file-system access: "C:\Data\a.LEDGER" matches ".ledger",
        // while "//server/a.ledger" and "/home/a.b/file" fail, the latter because its last dot
        // lies before its last slash.
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl)) return false;
        bool localDrive = path is [{ } drive, ':', '\\' or '/', ..] && char.IsAsciiLetter(drive);
        bool linuxAbsolute = path is ['/', not '/', ..];
        if (!localDrive && !linuxAbsolute) return false;
        int directory = localDrive ? Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) : path.LastIndexOf('/');
        int dot = path.LastIndexOf('.');
        return dot > directory && extensions.Contains(path[dot..], StringComparer.OrdinalIgnoreCase);
    }
}
