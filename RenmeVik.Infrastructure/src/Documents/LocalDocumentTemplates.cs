/*
 * Manages Word (.dotx) and LibreOffice (.ott) document templates. Built-in templates are found in
 * the bundled directory, and up to 100 custom ones are kept with their metadata in a JSON index
 * under directory and their files in a storage folder. When a purpose is given, the index and
 * default folder are scoped per purpose. In that case the first Load copies the entries and files
 * from the unscoped index into the scoped one. Nothing is cached between calls: each public
 * operation re-reads the index through Load and writes changes through Save.
 */
namespace RenmeVik.Infrastructure.Documents;

using RenmeVik.Application.Documents;
using System.Text.Json;

public sealed class LocalDocumentTemplates : IDocumentTemplates
{
    private string directory, bundled;
    private DocumentTemplatePurpose? purpose;

    public LocalDocumentTemplates(string directory, string bundled, DocumentTemplatePurpose? purpose = null)
    {
        this.directory = directory;
        this.bundled = bundled;
        this.purpose = purpose;
    }

    /// <summary>
    /// Any purpose other than Invoice maps to "Mahnungen"; the value is used only when purpose is
    /// set.
    /// </summary>
    private string Scope => purpose == DocumentTemplatePurpose.Invoice ? "Rechnungen" : "Mahnungen";
    /// <summary>
    /// For example, Invoice gives "document-templates-rechnungen.json", and no purpose gives
    /// "document-templates.json".
    /// </summary>
    private string Index => Path.Combine(directory, purpose is null ? "document-templates.json" : "document-templates-" + Scope.ToLowerInvariant() + ".json");
    private string DefaultFolder => purpose is null ? Path.Combine(directory, "DocumentTemplates") : Path.Combine(directory, "DocumentTemplates", Scope);
    /// <summary>
    /// A Folder stored in the index overrides the default, and it is validated again each time this
    /// property is read.
    /// </summary>
    public string StorageDirectory => ValidateFolder(Load().Folder ?? DefaultFolder);

    public string EnsureStorageDirectory()
    {
        var result = StorageDirectory;
        Directory.CreateDirectory(result);
        return result;
    }

    /// <summary>
    /// Rejects relative paths, UNC paths and network drives, then rejects the program directory and
    /// anything below it, compared case-insensitively. With the program directory "C:\App", the
    /// path "C:\App\Vorlagen" is rejected, but "C:\Apps" is accepted because the separator is
    /// appended before the prefix test.
    /// </summary>
    private static string ValidateFolder(string path)
    {
        if (!Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
        {
            throw new ArgumentException(
                "Einen lokalen absoluten Vorlagenordner wählen.");
        }

        var full = Path.GetFullPath(path);
        var programDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(AppContext.BaseDirectory));
        if (full.Equals(programDirectory, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(programDirectory + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Eigene Vorlagen außerhalb des Programmordners speichern.");
        }

        return full;
    }

    private State Load()
    {
        // A missing scoped index triggers migration from the unscoped index. A missing unscoped
        // index, or a missing old file, yields an empty state without writing anything.
        if (!File.Exists(Index))
        {
            var old = Path.Combine(directory, "document-templates.json");
            if (purpose is null || !File.Exists(old))
            {
                return new(null, null, [], null);
            }

            // An unscoped instance reads the old index and resolves the custom files through its
            // own Folder setting.
            var document = new LocalDocumentTemplates(directory, bundled);
            var custom = document.List().Where(x => !x.BuiltIn).ToArray();
            // The migrated state keeps the item list and the Word and OpenOffice selections, but
            // Folder is dropped so the files are looked up in the scoped default folder.
            var migrated = JsonSerializer.Deserialize<State>(
                File.ReadAllText(old))
                ?? throw new InvalidDataException("Bisherige Vorlagenverwaltung ist leer.");
            Directory.CreateDirectory(DefaultFolder);
            foreach (var item in custom)
            {
                // CopyNewOrIdentical makes an interrupted migration safe to repeat, because files
                // already copied with identical bytes are skipped.
                CopyNewOrIdentical(
                    document.Read(item.Id),
                    Path.Combine(DefaultFolder, item.Id + item.Extension));
            }

            // Once the scoped index is saved, later Loads take the normal path. Each scope
            // migrates from the same old index, so each receives all custom items.
            Save(migrated with { Folder = null });
            return migrated with { Folder = null };
        }

        // Indexes over 256 KiB are refused before any parsing.
        if (new FileInfo(Index).Length > 256 * 1024)
        {
            throw new InvalidDataException("Vorlagenverwaltung ist zu groß.");
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<State>(
                File.ReadAllText(Index));
            // A valid index has non-null Items and at most 100 of them. Each Id must be a 32-digit
            // hex GUID in "N" format, each extension exactly ".dotx" or ".ott", and each Name
            // non-blank, with no Id repeated. The GUID format also keeps ids free of path
            // separators when PathFor combines them into a file name.
            if (parsed?.Items is null ||
                parsed.Items.Length > 100 ||
                parsed.Items.Any(x =>
                    !Guid.TryParseExact(x.Id, "N", out _) ||
                    x.Extension is not ".dotx" and not ".ott" ||
                    string.IsNullOrWhiteSpace(x.Name)) ||
                parsed.Items.Select(x => x.Id).Distinct().Count()
                    != parsed.Items.Length)
            {
                throw new InvalidDataException("Vorlagenverwaltung ist beschädigt.");
            }

            return parsed;
        }
        catch (JsonException e)
        {
            throw new InvalidDataException(
                "Vorlagenverwaltung konnte nicht gelesen werden.", e);
        }
    }

    private void Save(State state)
    {
        Directory.CreateDirectory(directory);
        // The temp name sits next to the index with a random suffix, so the old index stays in
        // place unless the full new content was written and flushed. The finally block removes the
        // temp file whenever the move did not happen.
        var temp = Index + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(file, state);
                file.Flush(true);
            }

            File.Move(temp, Index, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public IReadOnlyList<DocumentTemplate> List()
    {
        // Built-ins come first in a fixed order (Klassisch then Kompakt, each as .dotx then .ott),
        // and only those present in bundled are listed, so there are up to four. Custom items
        // follow in index order. A built-in id looks like "builtin-Kompakt.ott".
        var result = new List<DocumentTemplate>();
        foreach (var name in new[] { "Klassisch", "Kompakt" })
        {
            foreach (var extension in new[] { ".dotx", ".ott" })
            {
                if (File.Exists(Path.Combine(bundled, name + extension)))
                {
                    result.Add(new(
                       "builtin-" + name + extension,
                        name + " · mitgeliefert",
                        extension,
                        true));
                }
            }
        }

        result.AddRange(
          Load().Items.Select(
              x =>
                  new DocumentTemplate(x.Id, x.Name,
                      x.Extension, false)));
        return result;
    }

    private DocumentTemplate Find(string id)
    {
        // Unknown ids throw here, as do built-ins whose file has disappeared from bundled.
        // Built-in ids start with "builtin-" and can never match the hex-only custom ids, and Load
        // forbids duplicate custom ids, so at most one entry matches.
        return List().SingleOrDefault(x => x.Id == id)
            ?? throw new InvalidDataException(
                "Dokumentenvorlage ist nicht mehr vorhanden.");
    }

    private string PathFor(DocumentTemplate template)
    {
        // [8..] strips the eight-character "builtin-" prefix, for example "builtin-Klassisch.dotx"
        // becomes "Klassisch.dotx".
        return template.BuiltIn
            ? Path.Combine(bundled, template.Id[8..])
            : Path.Combine(StorageDirectory, template.Id + template.Extension);
    }

    private static void CopyNewOrIdentical(byte[] bytes, string path)
    {
        // An existing target must match the bytes exactly; the cheaper length comparison runs
        // before the file is read.
        if (File.Exists(path))
        {
            if (new FileInfo(path).Length != bytes.Length ||
                !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
            {
                throw new IOException(
                    "Im Zielordner liegt bereits eine andere Datei mit derselben Kennung.");
            }

            return;
        }

        var temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var file = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                file.Write(bytes);
                file.Flush(true);
            }

            // The move is done without overwrite, so a file that appears at the target in the
            // meantime makes Move throw instead of being replaced.
            File.Move(temp, path, false);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public void SetStorageDirectory(string path)
    {
        var folder =
            ValidateFolder(path);
        var state =
            Load();
        Directory.CreateDirectory(folder);
        // Read still resolves files through the old Folder, because the new folder is saved only
        // after every custom template has been copied. If any copy fails, the index keeps pointing
        // at the old folder.
        foreach (var item in state.Items)
        {
            CopyNewOrIdentical(
                Read(item.Id),
                Path.Combine(
                    folder,
                    item.Id + item.Extension));
        }

        Save(
            state with
            {
                Folder = folder
            });
    }

    public byte[] Read(string id)
    {
        var template = Find(id);
        var path = PathFor(template);
        // The 5 MiB limit is checked on the file size before reading. Validate then checks that
        // the content fits the template's extension.
        if (new FileInfo(path).Length > 5 * 1024 * 1024)
        {
            throw new InvalidDataException(
                "Vorlage ist größer als 5 MiB.");
        }

        var bytes = File.ReadAllBytes(path);
        OfficeDocumentFiles.Validate(bytes, template.Extension);
        return bytes;
    }

    // Never fall back to the other Word/LibreOffice format.
    public DocumentTemplate Selected(string extension)
    {
        // Without a stored selection, the first entry in List order with this extension is used,
        // which is a built-in whenever one with that extension is bundled. The check below rejects
        // a stored id whose template has the other format.
        var state = Load();
        var id = extension switch
        {
            ".dotx" => state.Word,
            ".ott" => state.OpenOffice,
            _ => throw new ArgumentException(
                "DOTX oder OTT wählen.")
        };
        var result = id is null
            ? List().FirstOrDefault(x => x.Extension == extension)
                ?? throw new InvalidDataException(
                    "Keine passende Dokumentenvorlage vorhanden.")
            : Find(id);
        if (result.Extension != extension)
        {
            throw new InvalidDataException(
                "Standardvorlage hat ein falsches Format.");
        }

        return result;
    }

    public void Select(string id)
    {
        var document = Find(id);
        // Reading first ensures the template exists, is within the size limit and passes
        // validation before it is recorded as the default. ".dotx" goes into Word, and anything
        // else into OpenOffice.
        Read(id);
        var state = Load();
        state = document.Extension == ".dotx"
            ? state with
            {
                Word = id
            }
            : state with
            {
                OpenOffice = id
            };
        Save(state);
    }

    public DocumentTemplate Import(string path)
    {
        path = OfficeDocumentFiles.LocalPath(path, [".dotx", ".ott"]);
        if (new FileInfo(path).Length > 5 * 1024 * 1024)
        {
            throw new InvalidDataException(
                "Vorlage ist größer als 5 MiB.");
        }

        var bytes = File.ReadAllBytes(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        OfficeDocumentFiles.Validate(bytes, extension);
        var state = Load();
        // This limit matches the 100-item cap that Load enforces, so an index saved here can
        // always be loaded again.
        if (state.Items.Length >= 100)
        {
            throw new InvalidOperationException(
                "Höchstens 100 eigene Vorlagen verwalten.");
        }

        // The display name is the source file name without its extension, and the stored file is
        // named after the new GUID.
        var item = new Item(
            Guid.NewGuid().ToString("N"),
            Path.GetFileNameWithoutExtension(path),
            extension);
        var destination = Path.Combine(
            EnsureStorageDirectory(),
            item.Id + extension);
        // The template file is written before the index is updated. If Save fails, the file is
        // deleted again so that no unlisted file is left in the storage folder.
        using (var file = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            file.Write(bytes);
            file.Flush(true);
        }

        try
        {
            Save(state with
            {
                Items = [.. state.Items, item],
            });
        }
        catch
        {
            File.Delete(destination);
            throw;
        }

        return new(
            item.Id,
            item.Name,
            item.Extension,
            false);
    }

    public void Export(string id, string path)
    {
        var template = Find(id);
        // The target must carry the template's own extension, and CreateNew refuses to overwrite
        // an existing file.
        path = OfficeDocumentFiles.LocalPath(path, [template.Extension]);
        var bytes = Read(id);
        using (var file = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            file.Write(bytes);
            file.Flush(true);
        }
    }

    public void Remove(string id)
    {
        // Built-ins cannot be removed. Clearing a Word or OpenOffice selection that points at this
        // id makes Selected fall back to the first matching template.
        if (Find(id).BuiltIn)
        {
            throw new InvalidOperationException(
                "Mitgelieferte Vorlagen bleiben verfügbar.");
        }

        var state = Load();
        Save(state with
        {
            Items = state.Items.Where(x => x.Id != id).ToArray(),
            Word = state.Word == id ? null : state.Word,
            OpenOffice = state.OpenOffice == id ? null : state.OpenOffice,
        });
    }

    private sealed record Item(
        string Id,
        string Name,
        string Extension);

    /// <summary>
    /// Word and OpenOffice hold the selected template id for each format, where null means no
    /// explicit choice. A null Folder means the default folder is used. The record is stored as the
    /// JSON index.
    /// </summary>
    private sealed record State(
        string? Word,
        string? OpenOffice,
        Item[] Items,
        string? Folder = null);
}
