/*
 * Immutable records for DATEV export rows, each pairing debit and credit positions with an amount,
 * account pair and date.
 */
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Datev;

/// <summary>
/// RateBasisPoints counts hundredths of a percent, so 1900 means 19%.
/// </summary>
public sealed record DatevAutomaticTax(int Position, string Target, int RateBasisPoints, decimal Amount);

/// <summary>
/// AutomaticTax is left out of written JSON when null.
/// </summary>
public sealed record DatevRow(
    Guid JournalId, Guid? ReversesId,
    int DebitPosition, int CreditPosition, decimal Amount, string Side,
    string Account, string CounterAccount,
    DateOnly Date, string? Number, string? Text,
    bool GeneralReversal,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DatevAutomaticTax? AutomaticTax = null);
