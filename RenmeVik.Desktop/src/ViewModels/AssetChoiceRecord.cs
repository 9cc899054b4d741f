/*
 * Immutable records pairing ids or a flag with display labels, plus a positioned account line
 * holding a debit amount.
 */
using System;

namespace RenmeVik.Desktop.ViewModels;

public sealed record AssetAccountChoice(Guid Id, string Label);

public sealed record AssetJournalChoice(Guid Id, string Label);

public sealed record AssetSourceLine(int Position, Guid AccountId, string Label, decimal Debit);

public sealed record AssetMonthChoice(bool Value, string Label);
