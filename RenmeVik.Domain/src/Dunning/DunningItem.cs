/*
 * Holds one invoice's data for dunning as an immutable positional record: its dates and amounts,
 * status flags, snapshots of the original partner and the recipient, a revision number and related
 * event IDs.
 */
using RenmeVik.Domain.Partners;

namespace RenmeVik.Domain.Dunning;

/// <summary>
/// Record equality compares EventIds with the list's own Equals, which for List&lt;T&gt; and arrays
/// is reference equality, so two items with equal IDs in different lists are not equal.
/// </summary>
public sealed record DunningItem(
    Guid InvoiceId,
    Guid CompanyId,
    Guid PartnerId,
    string Number,
    DateOnly InvoiceDate,
    DateOnly BookingDate,
    DateOnly DueDate,
    decimal Gross,
    decimal Paid,
    decimal Discount,
    decimal Offset,
    decimal Remaining,
    decimal UnallocatedCredits,
    bool Voided,
    bool NotYetBooked,
    bool LaterChanges,
    bool JournalReversed,
    bool ActivePartner,
    bool ActiveAccount,
    PartnerSnapshot OriginalPartner,
    PartnerSnapshot Recipient,
    long InvoiceRevision,
    IReadOnlyList<Guid> EventIds);
