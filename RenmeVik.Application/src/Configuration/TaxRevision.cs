/*
 * Record pairing a tax configuration with its version number, timestamp and actor.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Application.Configuration;

public sealed record TaxRevision(
    int Version,
    TaxConfiguration Configuration,
    DateTimeOffset Timestamp,
    string Actor);
