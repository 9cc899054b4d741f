/*
 * Records for a numbered revision of DATEV tax settings: tax account ids plus rules tying base
 * accounts to tax accounts over date ranges.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Datev;


public sealed record DatevTaxRule(Guid BaseAccountId, Guid TaxAccountId, DateOnly From, DateOnly Until, TaxCategory Category, int RateBasisPoints);
public sealed record DatevTaxProfile(int Revision, IReadOnlyList<Guid> TaxAccounts, IReadOnlyList<DatevTaxRule> Rules);
