using RenmeVik.Domain.Accounts;

namespace RenmeVik.Desktop.ViewModels;

/// <summary>
/// Pairs an account type with the German label shown in the selector.
/// </summary>
public sealed record AccountTypeChoice(AccountType Value, string Label);
