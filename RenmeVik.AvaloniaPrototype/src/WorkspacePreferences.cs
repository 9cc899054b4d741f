using System.Text.Json;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// User choices that are safe to save: shown appearance, optional tabs, and
/// local path of the last opened ledger. It does not store passwords, mail
/// data, keys, or process privileges.
/// </summary>
internal sealed record WorkspacePreferences(
    string? Appearance, string? StartTab, string[]? HiddenTabs)
{
    public string? LastLedgerPath { get; init; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "SelbenixDesk", "workspace.json");

    public static WorkspacePreferences Load()
    {
        try
        {
            // Missing, large, or damaged settings must not leave the workspace
            // closed. A settings file is not an authority for anything.
            var file = new FileInfo(FilePath);
            // Files over 32 KB (32768 bytes) are skipped and defaults are returned. A JSON null
            // literal also yields defaults.
            if (file.Exists && file.Length <= 32 * 1024)
                using (var stream = file.OpenRead())
                    return JsonSerializer.Deserialize<WorkspacePreferences>(stream)
                        ?? new WorkspacePreferences(null, null, null);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException)
        {
        }
        return new WorkspacePreferences(null, null, null);
    }

    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name keeps concurrent saves apart, and CreateNew refuses to reuse an
        // existing file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write))
                JsonSerializer.Serialize(stream, this);
            // The old settings are replaced only after a complete write. After the move, the
            // finally delete targets a missing file, which File.Delete ignores.
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
