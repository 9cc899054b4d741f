using RenmeVik.Application.Datev;
using RenmeVik.Domain.Datev;

namespace RenmeVik.Infrastructure.Datev;

/// <summary>
/// The stored proof of one DATEV export, kept as JSON beside the CSV bytes: everything needed to
/// rebuild the rows and the file. Version is 1 without a tax profile and 2 with one.
/// </summary>
public sealed record DatevManifest(int Version, DatevSource Source, DatevSettings Settings, IReadOnlyList<DatevRow> Rows, IReadOnlyList<Guid> Repeats, DateTime TimestampUtc, DatevTaxProfile? TaxProfile);
