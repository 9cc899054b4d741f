/*
 * Holds one VAT report record: its version link, period, amendment flag, payable amount and audit
 * details.
 */
using RenmeVik.Domain.Vat;

namespace RenmeVik.Application.Vat;

public sealed record VatReportInfo(Guid Id, int Version, Guid? PreviousId, VatFrequency Frequency, int PeriodCode, bool IsAmendment, decimal Payable, DateTime TimestampUtc, string Actor, string Note)
{
    public int Year { get; init; } = 2026;
}
