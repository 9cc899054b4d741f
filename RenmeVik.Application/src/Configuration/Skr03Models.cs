/*
 * Records describing an SKR03 account catalog and account selections, plus the file source that
 * loads or imports a catalog asynchronously.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Application.Configuration;

public sealed record Skr03Account(string Number, string Name, string Function, int Page, bool Reserved, string? RangeEnd = null);
public sealed record Skr03Catalog(int Year, string Sha256, IReadOnlyList<Skr03Account> Accounts, string Framework = "SKR03");
public sealed record Skr03Selection(string Number, AccountType? Type, string? OwnName = null);
public interface ISkr03Files
{
    /// <summary>
    /// Default member returns null unless an implementer overrides it.
    /// </summary>
    string? OriginalPath => null;
    Task<Skr03Catalog> LoadAsync(CancellationToken ct);
    Task<Skr03Catalog> ImportAsync(string path, CancellationToken ct);
}
