/*
 * Copies a document's content into a new private workspace directory as a file named "Beleg" plus
 * an extension chosen from its media type, so the file can be opened as a preview. Disposing the
 * object disposes the workspace and the file with it.
 */
namespace RenmeVik.Infrastructure.Documents;

using RenmeVik.Domain.Documents;

public sealed class DocumentPreviewFile : IDisposable
{
    private readonly PrivateDocumentWorkspace workspace;

    public string FilePath { get; }

    public bool IsXml { get; }

    public DocumentPreviewFile(
        OriginalDocument document,
        string? parent = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Unsupported media types throw here, before any workspace exists, so there is nothing to
        // clean up on that path.
        var extension = document.MediaType switch
        {
            "application/pdf" => ".pdf",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/tiff" => ".tiff",
            "application/xml" => ".xml",
            _ => throw new InvalidDataException(
                "Belegformat kann nicht angezeigt werden."),
        };
        workspace = new PrivateDocumentWorkspace(
            parent ?? Path.Combine(
                Path.GetTempPath(),
                "RenmeVik-Belegvorschauen"));
        FilePath = Path.Combine(
            workspace.DirectoryPath,
            "Beleg" + extension);
        IsXml = extension == ".xml";
        try
        {
            // CreateNew makes opening fail if a file already exists at this path.
            using var stream = new FileStream(
                FilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            stream.Write(document.CopyContent());
            stream.Flush(true);
        }
        catch
        {
            // The constructor never returns when writing fails, so the caller gets no object to
            // dispose; the workspace is disposed here before the exception is rethrown.
            workspace.Dispose();
            throw;
        }
    }

    public void Dispose() =>
        workspace.Dispose();
}
