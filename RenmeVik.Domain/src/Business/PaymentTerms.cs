/*
 * Payment terms: due days and a text template, optionally per customer.
 */
namespace RenmeVik.Domain.Business;

public sealed record PaymentTerms(Guid? CustomerId, int DueDays, string Template, bool UseCompany = false);
