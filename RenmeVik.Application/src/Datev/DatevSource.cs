/*
 * Bundles one company's accounts, journal entries and years into a single immutable record.
 */
using System.Runtime.CompilerServices;
using RenmeVik.Domain;
using RenmeVik.Domain.Datev;

namespace RenmeVik.Application.Datev;

public sealed record DatevSource(Guid CompanyId, IReadOnlyList<DatevAccount> Accounts, IReadOnlyList<DatevJournal> Journal, IReadOnlyList<DatevYear> Years);
