/*
 * Checks identifiers, then hands document catalog loading, import, export, reading and
 * journal-entry assignment to an injected store and file gateway. Import reads a file through the
 * file gateway and builds an OriginalDocument with a fresh id and the clock's UTC time, then
 * passes it to the store. Export goes through ReadAsync, so its id and ownership checks run before
 * any content is written.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public sealed record DocumentInfo(Guid Id,string FileName,string MediaType,int ByteCount,string Sha256,DateTimeOffset CreatedAt,Guid? PreviousDocumentId);
public sealed record DocumentEventInfo(long Sequence,Guid DocumentId,Guid? JournalEntryId,string EventType,DateTimeOffset Timestamp,string Actor);
public sealed record DocumentCatalog(IReadOnlyList<DocumentInfo> Documents,IReadOnlyList<DocumentEventInfo> Events);
public sealed record DocumentImportResult(Guid DocumentId,bool AlreadyExists);
public sealed record DocumentInput(string FileName,byte[] Content);

public sealed class DocumentService(IDocumentStore store,IDocumentFiles files,TimeProvider? clock=null)
{
    IDocumentStore documentStore=store;
    IDocumentFiles documentFiles=files;
    /// <summary>
    /// When no TimeProvider is passed, the system clock sets CreatedAt; a supplied one replaces it.
    /// </summary>
    private readonly TimeProvider time=clock??TimeProvider.System;

    public Task<DocumentCatalog> LoadAsync(Guid companyId,CancellationToken ct=default)
    {
        // Only the company id is checked here; an empty one throws before the store is called.
        RequireIds(companyId);return documentStore.LoadAsync(companyId,ct);
    }

    public async Task<DocumentImportResult> ImportAsync(
        Guid companyId,
        string path,
        Guid? previous=null,
        CancellationToken ct=default)
    {
        RequireIds(companyId);
        // A null predecessor means there is none. Only an explicit Guid.Empty is rejected, because
        // RequireIds does not receive this optional value.
        if(previous==Guid.Empty)
            throw new DomainValidationException("Der Vorgängerbeleg ist ungültig.");
        var input=await documentFiles.ReadAsync(path,ct);
        var document=OriginalDocument.Create(
            Guid.NewGuid(),companyId,input.FileName,input.Content,
            time.GetUtcNow(),previous);
        // The store's result, holding the new id and whether it already existed, is returned
        // unchanged.
        return await documentStore.AddAsync(document,ct);
    }

    public async Task ExportAsync(Guid companyId,Guid documentId,string destination,CancellationToken ct=default)
    {
        var document=await ReadAsync(companyId,documentId,ct);
        await documentFiles.ExportAsync(destination,document.CopyContent(),ct);
    }

    public async Task<OriginalDocument> ReadAsync(Guid companyId,Guid documentId,CancellationToken ct=default)
    {
        RequireIds(companyId,documentId);
        var document=await documentStore.ReadAsync(companyId,documentId,ct);
        // Rejects a document that the store returns for another company or under another id, so
        // callers only get the document they asked for.
        if(document.CompanyId!=companyId||document.Id!=documentId)
            throw new DomainValidationException("Der Beleg gehört nicht zur ausgewählten Anfrage.");
        return document;
    }

    public Task SetAssignmentAsync(Guid companyId,Guid documentId,Guid journalEntryId,bool assigned,CancellationToken ct=default)
    {
        RequireIds(companyId,documentId,journalEntryId);
        return documentStore.SetAssignmentAsync(companyId,documentId,journalEntryId,assigned,ct);
    }

    /// <summary>
    /// Throws if any given id equals Guid.Empty; an empty argument list passes.
    /// </summary>
    static void RequireIds(params Guid[] ids)
    {if(ids.Any(x=>x==Guid.Empty))throw new DomainValidationException("Bitte Mandant, Beleg und gegebenenfalls Buchung auswählen.");}
}
