/*
 * Declares three immutable positional records that carry invoice journal, event and allocation
 * data; they hold no logic, and their equality is the generated member-by-member comparison.
 */
namespace RenmeVik.Domain.Invoices;

/// <summary>
/// Record equality compares Lines by reference, so two journals whose lines match but sit in
/// different list instances are not equal.
/// </summary>
public sealed record InvoiceJournal(
    Guid Id,
    Guid CompanyId,
    DateOnly Date,
    bool Posted,
    bool Reversed,
    Guid? ReversesId,
    IReadOnlyList<InvoiceJournalLine> Lines);

public sealed record InvoiceEvent(
    long Sequence,
    Guid Id,
    Guid CompanyId,
    Guid InvoiceId,
    int Version,
    InvoiceAction Action,
    DateOnly Date,
    decimal Amount,
    Guid? JournalEntryId,
    Guid? CashAccountId,
    Guid? CreditInvoiceId,
    Guid? ReversesEventId,
    bool TaxReviewed,
    string? Note,
    DateTimeOffset Timestamp,
    string Actor);

public sealed record InvoiceAllocation(
    Guid InvoiceId,
    InvoiceAction Action,
    decimal Amount,
    Guid? JournalEntryId,
    Guid? CashAccountId,
    Guid? CreditInvoiceId,
    DateOnly OffsetDate,
    bool TaxReviewed,
    string? Note);
