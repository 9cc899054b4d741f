namespace RenmeVik.Application.DataFiles;

public interface ILocalLedgerFiles
{
    Task<ILocalLedgerSession> OpenAsync(LedgerOpenRequest request,
        CancellationToken ct=default);
}

/// <summary>
/// Chooses between an existing ledger, a new one, or ConvertLegacy.
/// </summary>
public enum LedgerOpenMode { Open, Create, ConvertLegacy }
