using RenmeVik.Application.Reports;
using RenmeVik.Application.Software;

namespace RenmeVik.Desktop.Services;

/// <summary>
/// Where an unexpected failure was caught; written into the local diagnostics file.
/// </summary>
public enum FailureOrigin { UserInterface, BackgroundTask, Runtime }

/// <summary>File pickers for ledger, key and legacy files. Each returns null when cancelled.</summary>
public interface IDataFileDialogs
{
    string? OpenLedger();
    string? SaveLedger(string suggestedName);
    string? OpenKey();
    string? SaveKey();
    string? OpenLegacy();
}

public interface IHelpActions
{
    void OpenWebsite();
    void OpenHelp();
    void ShowLegal();
    string? SaveUpdate(string name);
}

public interface IProgramUpdateActions
{
    bool CanInstall { get; }
    string DownloadPath(string name);
    bool ConfirmInstall();
    Task BackupAsync(CancellationToken ct);
    void LaunchAndClose(string path, UpdateRelease release);
}

public interface IReportExportActions
{
    Task ExportAsync(ExportTable table, string extension);
}

public interface IAssetDialogs { string? SaveReport(); }
public interface IBankDialogs { string? OpenBankFile(); }
public interface IDatevDialogs { string? SaveCsv(); }
public interface IEInvoiceDialogs { string? OpenInvoice(); }
public interface IElsterDialogs
{
    string? PackageFolder();
    string? SaveReport();
}
