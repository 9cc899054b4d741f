/*
 * Read models for the workspace view: journal entries with a derived total and status, bundled
 * with accounts, fiscal years and periods into one snapshot.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Periods;

namespace RenmeVik.Application.Workspace;

public sealed record JournalInfo(Guid Id, DateOnly BookingDate, string DocumentNumber, string Description, Guid? ReversesEntryId, bool IsReversed, IReadOnlyList<JournalLineInfo> Lines)
{
    /// <summary>
    /// Adds up only the debit side of the lines.
    /// </summary>
    public decimal Total => Lines.Sum(x => x.Debit);
    /// <summary>
    /// A reversing entry shows "Storno" even if it was itself reversed, because that check comes
    /// first.
    /// </summary>
    public string Status => ReversesEntryId is not null ? "Storno" : IsReversed ? "Storniert" : "Gebucht";
    public bool CanReverse => ReversesEntryId is null && !IsReversed;
}
public sealed record WorkspaceSnapshot(IReadOnlyList<Account> Accounts, IReadOnlyList<FiscalYear> Years, IReadOnlyList<PeriodInfo> Periods, IReadOnlyList<JournalInfo> Journal);
