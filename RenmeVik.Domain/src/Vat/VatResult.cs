/*
 * Immutable VAT return result for one period: rules, dates, frequency, values with evidence, tax
 * totals, payable amount and warnings.
 */
namespace RenmeVik.Domain.Vat;

public sealed record VatResult(
    string Rules, int Year, int PeriodCode, DateOnly From, DateOnly Until,
    VatFrequency Frequency, bool IsAmendment, IReadOnlyList<VatValue> Values,
    IReadOnlyList<VatEvidence> Evidence, decimal OutputTax, decimal InputTax,
    decimal OtherTax, decimal Advance, decimal Payable, IReadOnlyList<string> Warnings);
