namespace RenmeVik.Domain.Reports;

/// <summary>Minimale, vom Aufrufer aus bestehenden gültigen Entries zu berechnende Buchungsdaten.</summary>
public sealed record TrialBalancePosting(Guid CompanyId, Guid AccountId, DateOnly BookingDate, decimal Debit, decimal Credit);
