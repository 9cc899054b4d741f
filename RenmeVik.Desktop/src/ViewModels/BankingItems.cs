/*
 * Read-only row records for the banking screens. Each wraps one domain object (a statement entry
 * with its open rest, an imported movement or a match record) and exposes its fields as flat
 * properties for grid columns, adding one German status or action label derived from a single
 * value. The id and label records feed the selectors.
 */
using RenmeVik.Application.Banking;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Each choice pairs an id with the text shown in a selector; record equality compares both, so
/// equal ids with different labels are different choices.
/// </summary>
public sealed record BankAccountChoice(Guid Id, string Label);
public sealed record BankJournalChoice(Guid Id, string Label);
public sealed record BankInvoiceChoice(Guid Id, string Label);
public sealed record BankPaymentChoice(Guid Id, string Label);

/// <summary>
/// Laufende Kontoauszugszeile mit Rest-Offen-Saldo. "Abgeglichen" lässt sich nicht eingeben — wird
/// abgeleitet, sobald der Rest-Offen-Saldo 0 ist.
/// </summary>
public sealed record BankEntryItem(BankEntry Entry, decimal Remaining)
{
    public DateOnly Date => Entry.Movement.BookingDate;
    public string Reference => Entry.Movement.Reference;
    public decimal Amount => Entry.Movement.Amount;
    public string Name => Entry.Movement.Name;
    public string Purpose => Entry.Movement.Purpose;
    /// <summary>
    /// Only an exact zero counts as reconciled; a rest of 0.01 or -0.01 still shows as open or
    /// partial.
    /// </summary>
    public string Status => Remaining == 0 ? "Abgeglichen" : "Offen / teilweise";
}

/// <summary>Vorschau einer Kontoauszug-/Umsatzdatei mit Dubletten-Markierung.</summary>
public sealed record BankPreviewItem(BankMovement Movement, bool Duplicate)
{
    public string Reference => Movement.Reference;
    public DateOnly Date => Movement.BookingDate;
    public decimal Amount => Movement.Amount;
    public string Purpose => Movement.Purpose;
    /// <summary>
    /// The flag is set by the caller; this record only turns it into the label.
    /// </summary>
    public string Status => Duplicate ? "Identisch vorhanden – überspringen" : "Neu";
}

/// <summary>Ein Eintrag eines append-only-Zuordnungsverlaufs mit seinen Herkunftsdaten.</summary>
public sealed record BankHistoryItem(BankMatch Match)
{
    /// <summary>
    /// The Undo flag alone decides the label; an undo keeps its own amount, date and actor as a
    /// separate line.
    /// </summary>
    public string Action => Match.Undo ? "Aufhebung" : "Zuordnung";
    public decimal Amount => Match.Amount;
    public DateOnly Date => Match.Date;
    public string Note => Match.Note;
    public string Actor => Match.Actor;
    public DateTime Timestamp => Match.TimestampUtc;
}
