/*
 * Immutable record of a chart's identity, provenance, SHA-256 hash, timestamp, actor and account
 * count.
 */
namespace RenmeVik.Application.Configuration;

public sealed record ChartReceipt(
    Guid Id,
    string Name,
    string Edition,
    string Source,
    string UsageNote,
    string Sha256,
    DateTimeOffset Timestamp,
    string Actor,
    int AccountCount);
