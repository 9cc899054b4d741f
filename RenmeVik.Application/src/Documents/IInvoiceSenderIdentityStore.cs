/*
 * Reads a company's sender VAT id and saves it against an expected version.
 */
namespace RenmeVik.Application.Documents;

public interface IInvoiceSenderIdentityStore
{
    Task<InvoiceSenderIdentity> ReadAsync(Guid companyId,CancellationToken ct);
    Task SaveAsync(Guid companyId,int expectedVersion,string vatId,CancellationToken ct);
}
