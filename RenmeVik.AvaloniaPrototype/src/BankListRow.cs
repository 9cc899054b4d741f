/*
 * Turns one bank entry and its open remainder into the title and summary text of a list row.
 */
using RenmeVik.Application.Banking;

namespace RenmeVik.AvaloniaPrototype;

public sealed record BankListRow(BankEntry Entry, decimal Remaining)
{
    public string Title => $"{Entry.Movement.BookingDate:dd.MM.yyyy} · " +
                           $"{Money(Entry.Movement.Amount)} · {Entry.Movement.Reference}";

    /// <summary>
    /// Blank names are filtered out, leaving only the status, and a remainder of exactly zero reads
    /// as reconciled.
    /// </summary>
    public string Summary => string.Join(" · ", new[]
    {
        Entry.Movement.Name,
        Remaining == 0 ? "Abgeglichen" : $"Offen {Money(Remaining)}"
    }.Where(value => !string.IsNullOrWhiteSpace(value)));

    internal static string Money(decimal amount)
        => amount.ToString("N2", Program.German) + " EUR";
}
