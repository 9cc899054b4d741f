/*
 * Two immutable records pair a Guid or AccountType with display text.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.AvaloniaPrototype;

internal sealed record MasterChoice(Guid Id, string Label);
internal sealed record MasterAccountType(AccountType Type, string Label);
