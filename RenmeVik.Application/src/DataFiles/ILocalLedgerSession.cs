namespace RenmeVik.Application.DataFiles;

/// <summary>Sitzung einer geöffneten Buchhaltungsdatei.</summary>
public interface ILocalLedgerSession : IDisposable
{
    /// <summary>
    /// Members with bodies below are default interface members: an implementation that does not
    /// override them reports encryption, demands a key for every file and returns null backup
    /// paths.
    /// </summary>
    string FilePath { get; }
    string KeyFingerprint { get; }

    Task BackupAsync(string destination, CancellationToken ct = default);
    Task RestoreCopyAsync(string source, string keyFile, string destination,
        CancellationToken ct = default);
    Task ExportKeyAsync(string destination, CancellationToken ct = default);

    /// <summary>Schlüssel merken oder wieder vergessen.</summary>
    bool IsKeyRemembered { get; }
    Task RememberKeyAsync(bool remember, CancellationToken ct = default);

    /// <summary>Standardmäßig verschlüsselt.</summary>
    bool IsEncrypted => true;

    /// <summary>Standardmäßig wird für jede Datei ein Schlüssel verlangt.</summary>
    Task<bool> RequiresKeyForFileAsync(string source, CancellationToken ct = default) =>
        Task.FromResult(true);

    /// <summary>Sicherung der Legacy-Datei vor dem Upgrade; standardmäßig null.</summary>
    string? UpgradeBackupPath => null;

    /// <summary>Sicherungspfad beim Öffnen; standardmäßig null.</summary>
    string? OpeningBackupPath => null;
}
