/*
 * Immutable e-invoice line record whose quantity, unit and net amount are optional.
 */
namespace RenmeVik.Domain.EInvoices;

public sealed record EInvoiceLine(string Id, string Description,
    decimal? Quantity, string? Unit, decimal? Net);
