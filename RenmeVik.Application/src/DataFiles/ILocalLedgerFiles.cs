namespace RenmeVik.Application.DataFiles;

public interface ILocalLedgerFiles
{
    Task<ILocalLedgerSession> OpenAsync(LedgerOpenRequest request,
        CancellationToken ct=default);
}

/// <summary>
/// Chooses between an existing ledger, a new one, or ConvertLegacyDatabase.
/// </summary>
public enum LedgerOpenMode { OpenExisting, CreateNew, ConvertLegacyDatabase }
