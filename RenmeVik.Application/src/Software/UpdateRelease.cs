/*
 * Describes an offered update release with its installer variants, and defines the contract for
 * reading and downloading one. The interface's extra download methods default to throwing, so a
 * source overrides only the installer kinds it offers. DisabledUpdateSource fails both required
 * calls with the same message and reports IsEnabled as false, so callers can check it before
 * reading.
 */
namespace RenmeVik.Application.Software
{
    public sealed record UpdateInstaller(
        string FileName,
        long ByteCount,
        string Sha256,
        string? BaseVersion = null);

    /// <summary>
    /// Besides the top-level FileName, ByteCount and Sha256, the Installer, IncrementalInstallers
    /// and FullInstaller entries default to null when a release does not supply them.
    /// </summary>
    public sealed record UpdateRelease(
        string Version,
        string Platform,
        DateOnly Published,
        string Notes,
        bool Available,
        string FileName,
        long ByteCount,
        string Sha256,
        UpdateInstaller? Installer = null,
        IReadOnlyList<UpdateInstaller>? IncrementalInstallers = null,
        UpdateInstaller? FullInstaller = null,
        string? RpmRelease = null);

    public interface IUpdateSource
    {
        bool IsEnabled => true;
        Task<UpdateRelease> ReadAsync(CancellationToken ct);
        Task DownloadAsync(UpdateRelease release, string path, CancellationToken ct);

        /// <summary>
        /// These defaults throw InvalidOperationException at the call itself rather than returning
        /// a faulted task, unlike DisabledUpdateSource.
        /// </summary>
        Task DownloadInstallerAsync(UpdateRelease release, string path, CancellationToken ct)
            => throw new InvalidOperationException("Kein installierbares Update angeboten.");

        Task DownloadIncrementalAsync(UpdateRelease release, UpdateInstaller installer, string path, CancellationToken ct)
            => throw new InvalidOperationException("Kein inkrementelles Update angeboten.");

        Task DownloadFullInstallerAsync(UpdateRelease release, string path, CancellationToken ct)
            => throw new InvalidOperationException("Kein getrenntes vollständiges Setup angeboten.");
    }

    public sealed class DisabledUpdateSource : IUpdateSource
    {
        public bool IsEnabled => false;

        /// <summary>
        /// Returns an already faulted task instead of throwing, so the exception surfaces only when
        /// the task is awaited.
        /// </summary>
        public Task<UpdateRelease> ReadAsync(CancellationToken ct) =>
            Task.FromException<UpdateRelease>(new InvalidOperationException(
                "Onlineupdates sind in dieser Konfiguration deaktiviert. Verwenden Sie bei Bedarf das vollständige GDesk-Setup oder ein manuelles Update von downloads.example. Ihre lokale Buchhaltung bleibt nutzbar."));

        public Task DownloadAsync(UpdateRelease release, string path, CancellationToken ct) =>
            Task.FromException(new InvalidOperationException(
                "Onlineupdates sind in dieser Konfiguration deaktiviert. Verwenden Sie bei Bedarf das vollständige GDesk-Setup oder ein manuelles Update von downloads.example. Ihre lokale Buchhaltung bleibt nutzbar."));
    }
}
