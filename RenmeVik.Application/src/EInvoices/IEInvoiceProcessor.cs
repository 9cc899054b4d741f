/*
 * Assesses an electronic invoice from its name and raw bytes.
 */
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Application.EInvoices;

public interface IEInvoiceProcessor
{
    Task<EInvoiceAssessment> InspectAsync(string name,byte[] content,
        CancellationToken ct);
}
