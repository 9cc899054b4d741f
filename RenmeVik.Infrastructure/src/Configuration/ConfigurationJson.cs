/*
 * Converts chart definitions to and from indented JSON bytes and tax configurations to and from
 * compact JSON text, through private records that mirror the domain types field by field. Chart
 * data carries a format marker and version that ReadChart checks before building anything. Hash
 * fingerprints exact bytes, so a chart's hash is only stable for the bytes ChartBytes produced or
 * a file held.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Infrastructure.Configuration;

/// <summary>
/// JSON forms of charts (files and library entries) and tax configurations (ledger payloads).
/// Reading goes through the domain constructors, so every value is validated again; enums are
/// written as numbers.
/// </summary>
internal static class ConfigurationJson
{
    /// <summary>
    /// Checked on read together with version 1; any other marker or version is rejected before the
    /// domain constructors run.
    /// </summary>
    private const string ChartFormat = "RenmeVik.Chart";
    // Chart files are indented for people; tax payloads stay compact.
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>SHA-256 as 64 uppercase hex digits.</summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Accounts are written in the definition's order as number, name and type, after the marker
    /// and version 1 that ReadChart expects.
    /// </summary>
    public static byte[] ChartBytes(ChartDefinition d) => JsonSerializer.SerializeToUtf8Bytes(
        new ChartFile(ChartFormat, 1, d.Name, d.Edition, d.Source, d.UsageNote,
            d.Accounts.Select(x => new ChartFileAccount(x.Number, x.Name, x.Type)).ToArray()), Options);

    public static ChartDefinition ReadChart(byte[] bytes)
    {
        // The options only set indentation, so property names are matched case-sensitively, as
        // ChartBytes writes them.
        var file = JsonSerializer.Deserialize<ChartFile>(bytes, Options);
        // A JSON null literal yields a null file; file?.Format is then null, which differs from
        // the marker, so it also throws here.
        if (file?.Format != ChartFormat || file.Version != 1)
            throw new JsonException("Unbekanntes Kontenplanformat.");
        // A missing Accounts array or a null entry reaches the ChartDefinition constructor as null
        // instead of being skipped; the Select runs lazily when that constructor enumerates it.
        return new ChartDefinition(file.Name, file.Edition, file.Source, file.UsageNote,
            file.Accounts?.Select(x => x is null ? null! : new ChartAccount(x.Number, x.Name, x.Type))!);
    }

    /// <summary>
    /// Default options, so the text is compact; ReadTax reads it back with the same defaults.
    /// </summary>
    public static string TaxText(TaxConfiguration c) => JsonSerializer.Serialize(new TaxFile(
        c.Approved, c.ReviewNote,
        c.Periods.Select(x => new TaxFilePeriod(x.From, x.Until, x.Method, x.Evidence)).ToArray(),
        c.Keys.Select(x => new TaxFileKey(x.Code, x.Name, x.Category, x.RateBasisPoints, x.TaxAccountId, x.From, x.Until, x.Source)).ToArray(),
        c.Assignments.Select(x => new TaxFileAssignment(x.AccountId, x.Code, x.From, x.Until)).ToArray()));

    /// <summary>
    /// Missing lists or entries reach the TaxConfiguration constructor as null, which rejects them.
    /// </summary>
    public static TaxConfiguration ReadTax(string json)
    {
        // The literal null deserialises to null and becomes a JsonException, the same type
        // malformed JSON throws.
        var file = JsonSerializer.Deserialize<TaxFile>(json)
            ?? throw new JsonException("Leere Steuerkonfiguration.");
        return new TaxConfiguration(file.Approved, file.ReviewNote,
            file.Periods?.Select(x => x is null ? null! : new TaxPolicyPeriod(x.From, x.Until, x.Method, x.Evidence))!,
            file.Keys?.Select(x => x is null ? null! : new TaxKey(x.Code, x.Name, x.Category, x.RateBasisPoints, x.TaxAccountId, x.From, x.Until, x.Source))!,
            file.Assignments?.Select(x => x is null ? null! : new TaxAccountAssignment(x.AccountId, x.Code, x.From, x.Until))!);
    }

    /// <summary>
    /// Positional records: System.Text.Json binds them through their constructor parameters by
    /// name.
    /// </summary>
    private sealed record ChartFile(string Format, int Version, string Name, string Edition, string Source, string UsageNote, ChartFileAccount[]? Accounts);
    private sealed record ChartFileAccount(string Number, string Name, AccountType Type);
    private sealed record TaxFile(bool Approved, string ReviewNote, TaxFilePeriod[]? Periods, TaxFileKey[]? Keys, TaxFileAssignment[]? Assignments);
    private sealed record TaxFilePeriod(DateOnly From, DateOnly Until, TaxationMethod Method, string Evidence);
    /// <summary>
    /// TaxAccountId is nullable, so a key without a tax account stores null.
    /// </summary>
    private sealed record TaxFileKey(string Code, string Name, TaxCategory Category, int RateBasisPoints, Guid? TaxAccountId, DateOnly From, DateOnly Until, string Source);
    private sealed record TaxFileAssignment(Guid AccountId, string Code, DateOnly From, DateOnly Until);
}
