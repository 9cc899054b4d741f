/*
 * Pairs an account with a display label of its number and name.
 */
using RenmeVik.Domain.Accounts;
namespace RenmeVik.Desktop.ViewModels;
public sealed record AccountChoice(Account Account){public string Label=>Account.Number+" · "+Account.Name;}
