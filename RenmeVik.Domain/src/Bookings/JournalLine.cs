/*
 * Represents one validated posting line: a non-empty account with a positive, cent-exact amount on
 * exactly one side.
 */
namespace RenmeVik.Domain.Bookings;

public sealed class JournalLine
{
    public Guid AccountId { get; }
    public decimal Debit { get; }
    public decimal Credit { get; }

    public JournalLine(Guid accountId, decimal debit, decimal credit)
    {
        if (accountId == Guid.Empty) throw new DomainValidationException("Eine Buchungszeile benötigt ein Konto.");
        if (debit < 0m || credit < 0m) throw new DomainValidationException("Negative Soll- oder Habenbeträge sind unzulässig.");
        // The comparison is true when both sides are zero or both are nonzero; 10/0 passes, while
        // 0/0 and 5/5 are rejected.
        if ((debit == 0m) == (credit == 0m)) throw new DomainValidationException("Genau eine Seite einer Buchungszeile muss positiv sein.");
        if (!HasMaxTwoDecimals(debit) || !HasMaxTwoDecimals(credit)) throw new DomainValidationException("Beträge müssen centgenau sein.");

        AccountId = accountId;
        Debit = debit;
        Credit = credit;
    }

    /// <summary>
    /// Equality is by value, so 1.50 and 1.500 pass, while 1.005 differs from its rounding to two
    /// places.
    /// </summary>
    private static bool HasMaxTwoDecimals(decimal value) => value == decimal.Round(value, 2);
}
