/*
 * Produces evidence for an unpacked ERiC package folder. The root and each of its ancestors must
 * be existing directories without reparse points. Collect then walks the tree in ordinal name
 * order and SHA-256-hashes each file with a listed extension or a Linux library name. The sorted
 * entries are fingerprinted as a whole, limits on depth, visited entries, file count and sizes
 * stop oversized trees, and the result passes ElsterService.ValidateProfile before it is returned.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Application.Elster;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.DataFiles;

namespace RenmeVik.Infrastructure.Elster;

public sealed class LocalEricPackageInspector : IEricPackageInspector
{
    /// <summary>
    /// Extensions are matched case-insensitively with their leading dot, as FileInfo.Extension
    /// reports them.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".dll", ".h", ".xsd", ".xml", ".pdf", ".txt", ".html", ".htm", ".chm", ".md" };
    public async Task<EricPackageEvidence> InspectAsync(string root, CancellationToken ct)
    {
        root = LocalFilePaths.Normalize(root);
        var folder = new DirectoryInfo(root);
        if (!folder.Exists || folder.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new DomainValidationException("Entpackten offiziellen ERiC-Paketordner auf einem lokalen Laufwerk wählen; keine Verknüpfung.");
        for (var parent = folder.Parent; parent != null; parent = parent.Parent)
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new DomainValidationException("Paketpfad liegt unter einer Verknüpfung; lokalen Ordner ohne Pfadumleitung verwenden.");
        var entries = new List<EricPackageFile>();
        var total = 0L;
        // Counts every directory and file seen, including skipped ones, so the 12,000 limit bounds
        // the whole walk.
        var visited = 0;

        async Task Collect(DirectoryInfo current, int depth)
        {
            // The root has depth 0, so a tree nested more than 20 folders below it throws.
            if (depth > 20) throw new DomainValidationException("ERiC-Paketordner ist zu tief verschachtelt.");
            foreach (var item in current.EnumerateFileSystemInfos().OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                if (++visited > 12000) throw new DomainValidationException("Paketordner enthält zu viele Einträge.");
                if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new DomainValidationException("Paketordner enthält eine Verknüpfung; keine Pfadumleitung verfolgen.");
                switch (item)
                {
                    case DirectoryInfo deeper: await Collect(deeper, depth + 1); break;
                    case FileInfo file when Extensions.Contains(file.Extension) || ElsterService.IsLinuxLibrary(file.Name):
                        // The 4,001st file, any file over 512 MiB (512L << 20) or a running total
                        // beyond 2 GiB (2L << 30) fails before the file is opened.
                        if (entries.Count == 4_000 || file.Length > 512L << 20 || total + file.Length > 2L << 30)
                            throw new DomainValidationException("Paketnachweis überschreitet die Größenbegrenzung.");
                        total += file.Length;
                        await using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.Asynchronous))
                        {
                            var size = stream.Length;
                            var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                            // Length is taken before hashing; the read must end exactly at that
                            // length and match the earlier FileInfo size, otherwise the file
                            // changed underneath.
                            if (size != file.Length || stream.Length != size || stream.Position != size)
                                throw new IOException("Paketdatei wurde während der Prüfung verändert.");
                            entries.Add(new(Path.GetRelativePath(root, file.FullName).Replace('\\', '/'), size, digest));
                        }
                        break;
                }
            }
        }

        await Collect(folder, 0);
        // Re-sorting by full path is needed because the walk order differs: folder "a" is visited
        // before file "a.txt", yet ordinally "a.txt" precedes "a/b".
        var files = entries.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray();
        var evidence = new EricPackageEvidence(Path.GetFullPath(root), Fingerprint(files), files);
        // Package source and hashes are enough to bind the profile, but not proof of authentic origin.
        ElsterService.ValidateProfile(new ElsterProfileDraft("", false, false, "Lokaler Paketnachweis; Herkunft noch nicht verifiziert", evidence));
        return evidence;
    }

    /// <summary>
    /// Hashes the JSON of the entries in their given order, so the same files sorted the same way
    /// yield the same uppercase hex fingerprint.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<EricPackageFile> files)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(files)));
}
