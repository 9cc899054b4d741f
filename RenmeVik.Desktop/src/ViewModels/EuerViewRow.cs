
/*
 * Immutable display row with position, source, optional date, and receipt, expense and result
 * amounts.
 */
namespace RenmeVik.Desktop.ViewModels;

public sealed record EuerViewRow(string Position, string Description, DateOnly? Date, string Source, decimal Receipt, decimal Expense, decimal Result);
