/*
 * Declares the async storage contract for companies and their accounts, fiscal years and periods,
 * loading a whole company at once and changing state through flags keyed by company and entity
 * ids.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Periods;

namespace RenmeVik.Application.Workspace;

/// <summary>
/// Port of the workspace aggregate (the ledger's base master data); only the contract lives here.
/// </summary>
public interface IWorkspaceStore
{
    Task<IReadOnlyList<CompanyInfo>> GetCompaniesAsync(CancellationToken ct);
    Task AddCompanyAsync(CompanyInfo company, CancellationToken ct);

    /// <summary>
    /// Returns the selected company's data as one WorkspaceSnapshot instead of one query per entity
    /// type.
    /// </summary>
    Task<WorkspaceSnapshot> LoadAsync(Guid companyId, CancellationToken ct);

    Task AddAccountAsync(Account account, CancellationToken ct);
    /// <summary>
    /// A single boolean covers both activation and deactivation; the company id scopes the account
    /// id.
    /// </summary>
    Task SetAccountActiveAsync(Guid companyId, Guid accountId, bool active, CancellationToken ct);

    Task AddFiscalYearAsync(FiscalYear year, CancellationToken ct);
    Task AddPeriodAsync(AccountingPeriod period, CancellationToken ct);
    /// <summary>
    /// Years and periods are closed separately, each through its own method.
    /// </summary>
    Task SetYearClosedAsync(Guid companyId, Guid yearId, bool closed, CancellationToken ct);
    Task SetPeriodClosedAsync(Guid companyId, Guid periodId, bool closed, CancellationToken ct);
}
