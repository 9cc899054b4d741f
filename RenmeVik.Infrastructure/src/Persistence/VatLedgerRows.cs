/*
 * Three mutable data classes with public get/set properties and no behavior, keyed by Guid values
 * and int positions or sequences.
 */
using System;

namespace RenmeVik.Infrastructure.Persistence;

public sealed class VatStateRow
{
    public Guid CompanyId { get; set; }

    public int Count { get; set; }
}

public sealed class VatRecordRow
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public int Sequence { get; set; }

    public int Kind { get; set; }

    public Guid SubjectId { get; set; }

    public int Version { get; set; }

    public Guid TaxRevisionId { get; set; }

    /// <summary>
    /// A long holds whole units only, so no floating-point rounding enters stored amounts.
    /// </summary>
    public long PayableCents { get; set; }

    public DateTime TimestampUtc { get; set; }

    /// <summary>
    /// A new row starts with an empty byte array rather than null.
    /// </summary>
    public byte[] Payload { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Starts as an empty string rather than null, as do the next two strings.
    /// </summary>
    public string Sha256 { get; set; } = "";

    public string PreviousHash { get; set; } = "";

    public string Actor { get; set; } = "";
}

public sealed class VatAmountRow
{
    public Guid RecordId { get; set; }

    public Guid CompanyId { get; set; }

    public int Position { get; set; }

    public Guid JournalId { get; set; }

    public int SourcePosition { get; set; }

    public DateOnly TaxDate { get; set; }

    public string Code { get; set; } = "";

    public long AmountCents { get; set; }

    /// <summary>
    /// The only nullable property across these classes; null means no value was set.
    /// </summary>
    public Guid? PaymentJournalId { get; set; }
}
