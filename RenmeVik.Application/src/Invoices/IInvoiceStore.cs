/*
 * Per-company invoice ledger: register a draft and get an id, allocate, undo an event, or void an
 * invoice, each against an expected revision. Undo and void take a date and a note, and only the
 * undo note may be null.
 */
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Application.Invoices;

public interface IInvoiceStore
{
    Task<InvoiceCatalog> LoadAsync(Guid companyId,CancellationToken ct);
    Task<Guid> RegisterAsync(Guid companyId,long expectedRevision,InvoiceDraft draft,
        CancellationToken ct);
    Task AllocateAsync(Guid companyId,long expectedRevision,
        InvoiceAllocation command,CancellationToken ct);
    Task UndoAsync(Guid companyId,long expectedRevision,Guid eventId,DateOnly date,
        string? note,CancellationToken ct);
    Task VoidAsync(Guid companyId,long expectedRevision,Guid invoiceId,DateOnly date,
        string note,CancellationToken ct);
}
