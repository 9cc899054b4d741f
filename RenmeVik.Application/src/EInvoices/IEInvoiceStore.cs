/*
 * Per-company e-invoice store: list infos, read a detail, archive an original document with its
 * assessment, and add a later validation to a document against an expected version.
 */
using RenmeVik.Domain.Documents;
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Application.EInvoices;

public interface IEInvoiceStore
{
    Task<IReadOnlyList<EInvoiceInfo>> LoadAsync(Guid company,CancellationToken ct);
    Task<EInvoiceDetail> ReadAsync(Guid company,Guid document,CancellationToken ct);
    Task<EInvoiceArchiveResult> ArchiveAsync(OriginalDocument document,
        EInvoiceAssessment assessment,CancellationToken ct);
    Task AddValidationAsync(Guid company,Guid document,int expectedVersion,
        EInvoiceAssessment assessment,CancellationToken ct);
}
