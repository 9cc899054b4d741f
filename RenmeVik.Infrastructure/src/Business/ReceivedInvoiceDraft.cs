/*
 * Record holding a supplier invoice's number, dates, supplier, lines and notes, with an optional
 * customer order number and service dates.
 */
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Infrastructure.Business;

public sealed record ReceivedInvoiceDraft(string Number, DateOnly Date, DateOnly DueDate, PartnerProfile Supplier, IReadOnlyList<SalesLine> Lines, string Notes, string CustomerOrderNumber = "", DateOnly? ServiceDate = null, DateOnly? ServiceUntil = null);
