/*
 * Per-company store of original documents: load a catalog, add a document and get an import
 * result, read one by id, and set or clear its link to a journal entry.
 */
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public interface IDocumentStore
{
    Task<DocumentCatalog> LoadAsync(Guid companyId,CancellationToken ct);
    Task<DocumentImportResult> AddAsync(OriginalDocument document,CancellationToken ct);
    Task<OriginalDocument> ReadAsync(Guid companyId,Guid documentId,CancellationToken ct);
    Task SetAssignmentAsync(Guid companyId,Guid documentId,Guid journalEntryId,
        bool assigned,CancellationToken ct);
}
