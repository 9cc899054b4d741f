/*
 * Snapshot of one invoice's settlement state, deriving a display status and a signed remaining
 * amount.
 */
namespace RenmeVik.Domain.Invoices;

public sealed record OpenItem(
    Invoice Invoice,
    decimal Paid,
    decimal Discount,
    decimal Offset,
    decimal Remaining,
    bool Voided,
    bool NotYetBooked,
    bool Overdue,
    DateOnly LastDate)
{
    /// <summary>
    /// Checks run in order, so NotYetBooked or Voided wins over a zero or overdue balance.
    /// </summary>
    public string Status =>
        NotYetBooked ? "Noch nicht wirksam" :
        Voided ? "Erfassung aufgehoben" :
        Remaining == 0 ? "Ausgeglichen" :
        Overdue ? "Überfällig" : "Offen";

    /// <summary>
    /// Zero for unbooked or voided items; non-debit invoices negate, so Remaining 50 gives -50.
    /// </summary>
    public decimal SignedRemaining => NotYetBooked || Voided ? 0 : Invoice.IsDebit ? Remaining : -Remaining;
}
