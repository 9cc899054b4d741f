/*
 * Holds one balanced double-entry booking. Create assigns a fresh id and delegates to Restore,
 * which also rebuilds entries with an existing id, so both paths run the same validation. Reverse
 * builds a counter-entry through Create with every line's sides swapped. Amounts are added with
 * SumExactly, which rejects any sum that overflows or would be rounded.
 */
namespace RenmeVik.Domain.Bookings;

public sealed class JournalEntry
{
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public DateOnly BookingDate { get; }
    public string DocumentNumber { get; }
    public string Description { get; }
    public Guid? ReversesEntryId { get; }
    public IReadOnlyList<JournalLine> Lines { get; }
    /// <summary>
    /// Totals are recomputed on each access; because Restore enforces balance, TotalDebit always
    /// equals TotalCredit.
    /// </summary>
    public decimal TotalDebit => SumExactly(Lines.Select(static x => x.Debit));
    public decimal TotalCredit => SumExactly(Lines.Select(static x => x.Credit));

    private JournalEntry(
        Guid id,
        Guid companyId,
        DateOnly bookingDate,
        string documentNumber,
        string description,
        IReadOnlyList<JournalLine> lines,
        Guid? reversesEntryId)
    {
        Id = id;
        CompanyId = companyId;
        BookingDate = bookingDate;
        DocumentNumber = documentNumber;
        Description = description;
        Lines = lines;
        ReversesEntryId = reversesEntryId;
    }

    public static JournalEntry Create(
        Guid companyId,
        DateOnly bookingDate,
        string documentNumber,
        string description,
        IEnumerable<JournalLine> lines,
        Guid? reversesEntryId = null) =>
        Restore(Guid.NewGuid(), companyId, bookingDate, documentNumber, description, lines, reversesEntryId);

    public static JournalEntry Restore(
        Guid id,
        Guid companyId,
        DateOnly bookingDate,
        string documentNumber,
        string description,
        IEnumerable<JournalLine> lines,
        Guid? reversesEntryId = null)
    {
        if (id == Guid.Empty) throw new DomainValidationException("Die Buchungs-ID fehlt.");
        if (companyId == Guid.Empty) throw new DomainValidationException("Der Mandant fehlt.");
        if (bookingDate == default) throw new DomainValidationException("Das Buchungsdatum fehlt.");
        if (string.IsNullOrWhiteSpace(documentNumber)) throw new DomainValidationException("Die Belegnummer fehlt.");
        if (string.IsNullOrWhiteSpace(description)) throw new DomainValidationException("Der Buchungstext fehlt.");
        // A null reversesEntryId means an ordinary entry; only an explicit empty Guid is rejected.
        if (reversesEntryId == Guid.Empty) throw new DomainValidationException("Eine Stornoreferenz benötigt eine gültige Buchungs-ID.");

        ArgumentNullException.ThrowIfNull(lines);
        // The sequence is enumerated once here; the checks and the stored list all use this copy.
        var materialized = lines.ToList();
        if (materialized.Count < 2) throw new DomainValidationException("Eine Buchung benötigt mindestens zwei Zeilen.");
        // The null check must run before SumExactly, which reads Debit and Credit from every line.
        if (materialized.Any(x => x is null)) throw new DomainValidationException("Eine Buchungszeile darf nicht fehlen.");

        var debit = SumExactly(materialized.Select(static x => x.Debit));
        var credit = SumExactly(materialized.Select(static x => x.Credit));

        if (debit != credit) throw new DomainValidationException("Soll und Haben sind nicht ausgeglichen.");

        return new JournalEntry(
            id,
            companyId,
            bookingDate,
            documentNumber.Trim(),
            description.Trim(),
            materialized.AsReadOnly(),
            reversesEntryId);
    }

    /// <summary>
    /// Adds amounts one by one and turns decimal failures into domain errors instead of letting a
    /// total drift silently.
    /// </summary>
    private static decimal SumExactly(IEnumerable<decimal> amounts)
    {
        var sum = 0m;
        foreach (var addend in amounts)
        {
            decimal next;
            try { next = sum + addend; }
            catch (OverflowException) { throw new DomainValidationException("Die Buchungssumme überschreitet den Decimal-Wertebereich."); }
            // Decimal addition rounds once a result needs more digits than fit:
            // 10000000000000000000000000000 plus 0.01 gives back the same sum, so next - sum is 0
            // rather than 0.01 and the entry is rejected.
            if (next - sum != addend || next - addend != sum) throw new DomainValidationException("Die Buchungssumme ist nicht verlustfrei als Decimal darstellbar.");
            sum = next;
        }
        return sum;
    }

    public static JournalEntry Reverse(JournalEntry original, DateOnly bookingDate, string documentNumber)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Only an entry that reverses nothing can be reversed, so reversals never chain.
        if (original.ReversesEntryId is not null) throw new DomainValidationException("Stornobuchungen dürfen nicht erneut storniert werden (MVP-Regel).");
        // Swapping sides keeps every line valid, since exactly one side stays positive, and keeps
        // the entry balanced.
        IEnumerable<JournalLine> reversed = original.Lines.Select(static x => new JournalLine(x.AccountId, x.Credit, x.Debit));
        // Going through Create gives the reversal a new id and full validation; ReversesEntryId
        // links it back to the original.
        return Create(original.CompanyId, bookingDate, documentNumber, $"Storno zu {original.DocumentNumber}", reversed, original.Id);
    }
}
