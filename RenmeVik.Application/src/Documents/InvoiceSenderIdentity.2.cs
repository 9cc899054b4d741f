/*
 * Positional record that holds only a VAT id string.
 */
namespace RenmeVik.Application.Documents;

public sealed record InvoiceSenderIdentity(string VatId);
