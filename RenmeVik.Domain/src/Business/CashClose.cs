/*
 * Holds one cash close, the counted and expected cash of an account on a date, with its count
 * details.
 */
namespace RenmeVik.Domain.Business;

/// <summary>Festgeschriebener Kassenabschluss (GoBD: append-only, nie geändert).</summary>
public sealed record CashClose(Guid Id, Guid AccountId, DateOnly Date, decimal Counted,
    decimal Expected, string Reason, IReadOnlyList<CashCount> Counts, long JournalRevision,
    string JournalHash, string Actor, DateTimeOffset Timestamp)
{
    /// <summary>
    /// Recomputed on each read, never stored: counted 100.00 and expected 98.50 give 1.50; a
    /// shortfall is negative.
    /// </summary>
    public decimal Difference => Counted - Expected;
}
