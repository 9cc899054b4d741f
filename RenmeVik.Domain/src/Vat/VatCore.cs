/*
 * Immutable records describe a posted journal, with its lines and document hashes, and a versioned
 * VAT review that maps journal line positions to VAT codes, tax dates and amounts.
 */
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Vat;

/// <summary>Buchungszeile.</summary>
public sealed record VatLine(int Position, Guid AccountId, string AccountNumber, string AccountName, decimal Debit, decimal Credit);

/// <summary>Beleg-Nachweis (nur Metadaten/SHA-256).</summary>
public sealed record VatDocument(Guid Id, string FileName, string Sha256);

/// <summary>
/// Lines and documents are exposed as read-only lists.
/// </summary>
public sealed record VatJournal(Guid Id, Guid CompanyId, DateOnly BookingDate, string Number, string Description, Guid? ReversesId, bool Reversed, IReadOnlyList<VatLine> Lines, IReadOnlyList<VatDocument> Documents);

/// <summary>Eine umsatzsteuerliche Zuordnung; Quelle ist eine Buchungszeile.</summary>
public sealed record VatAssignment(int SourcePosition, string Code, DateOnly TaxDate, decimal Amount, Guid? PaymentJournalId, string Evidence);

public sealed record VatReview(Guid Id, Guid JournalId, int Version, int PolicyVersion, bool Excluded, string Note, IReadOnlyList<VatAssignment> Assignments)
{
    /// <summary>
    /// When TaxYear is null, the property is left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? TaxYear { get; init; }

    /// <summary>
    /// Year is never serialized and falls back to 2026 when TaxYear is null, so a review stored
    /// without a tax year reads back as 2026.
    /// </summary>
    [JsonIgnore] public int Year => TaxYear ?? 2026;
}
