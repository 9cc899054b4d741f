namespace RenmeVik.Infrastructure.Documents;

/// <summary>
/// A new folder of its own under parent, with a random name so no two workspaces share files. On
/// Unix only the current user may enter it. Dispose deletes the folder with everything in it.
/// </summary>
public sealed class PrivateDocumentWorkspace : IDisposable
{
    public string DirectoryPath { get; }

    public PrivateDocumentWorkspace(string parent)
    {
        var path = Path.Combine(Path.GetFullPath(parent), Guid.NewGuid().ToString("N"));
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        DirectoryPath = path;
    }

    public void Dispose()
    {
        if (Directory.Exists(DirectoryPath)) Directory.Delete(DirectoryPath, true);
    }
}
