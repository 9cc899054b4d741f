/// <summary>
/// Value objects of the DATEV export surface: accounts, settings and the
/// journal of a transaction. Framework-free.
/// </summary>

namespace RenmeVik.Domain.Datev;

/// <summary>An account of the company's own chart, keyed by number.</summary>
public sealed record DatevAccount(
    Guid Id, Guid CompanyId, string Number, string Name, bool Personal);

/// <summary>Declares which account fills a target role.</summary>
public sealed record DatevMapping(Guid AccountId, string Target);

/// <summary>One booking of the journal with its debit and credit amounts.</summary>
public sealed record DatevLine(
    int Position, Guid AccountId, decimal Debit, decimal Credit);

/// <summary>The journal of one transaction.</summary>
public sealed record DatevJournal(
    Guid Id,
    Guid CompanyId,
    DateOnly Date,
    string Number,
    string Text,
    Guid? ReversesId,
    IReadOnlyList<DatevLine> Lines);

/// <summary>The configuration of the DATEV export.</summary>
public sealed record DatevSettings(
    int Advisor,
    int Client,
    int AccountLength,
    DateOnly YearStart,
    DateOnly From,
    DateOnly Until,
    string Label,
    bool ManualTaxConfirmed,
    string ReviewNote,
    IReadOnlyList<DatevMapping> Mappings);
