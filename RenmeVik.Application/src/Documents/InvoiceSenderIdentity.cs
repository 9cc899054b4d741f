/*
 * Reads and saves a company's invoice sender VAT identity through a store. Both calls reject an
 * empty company id, and saving also rejects a negative version and normalizes the VAT id before
 * handing it on.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Documents;

public sealed record InvoiceSenderIdentity(
    int Version,
    string VatId
);

public sealed class InvoiceSenderIdentityService(IInvoiceSenderIdentityStore store)
{
    public Task<InvoiceSenderIdentity> ReadAsync(Guid companyId, CancellationToken ct = default)
    {
        Require(companyId);
        return store.ReadAsync(companyId, ct);
    }

    public Task SaveAsync(Guid companyId, int version, string vatId, CancellationToken ct = default)
    {
        Require(companyId);
        // Only negative versions are refused here; any other version goes to the store unchanged.
        if (version < 0)
        {
            throw new DomainValidationException("Absenderstand neu laden.");
        }

        return store.SaveAsync(companyId, version, VatIdentity.Normalize(vatId), ct);
    }

    private static void Require(Guid id)
    {
        if (id == Guid.Empty)
        {
            throw new DomainValidationException("Mandanten auswählen.");
        }
    }
}
