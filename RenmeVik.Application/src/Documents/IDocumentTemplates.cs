/*
 * Synchronous template library kept in a storage directory that can be read, set or ensured.
 * Templates can be listed, chosen per extension, selected, imported, exported, removed and read as
 * bytes.
 */
namespace RenmeVik.Application.Documents;

public interface IDocumentTemplates
{
    string StorageDirectory{get;}
    void SetStorageDirectory(string path);
    string EnsureStorageDirectory();
    IReadOnlyList<DocumentTemplate> List();
    DocumentTemplate Selected(string extension);
    void Select(string id);
    DocumentTemplate Import(string path);
    void Export(string id,string path);
    void Remove(string id);
    byte[] Read(string id);
}
