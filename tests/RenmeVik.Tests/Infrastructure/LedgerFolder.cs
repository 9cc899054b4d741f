using RenmeVik.Application.Bookings;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Tests.Infrastructure;

/// <summary>A temporary folder for ledger files, opened the way the programs open them, removed after each test.</summary>
public abstract class LedgerFolder : IDisposable
{
    private readonly List<IDisposable> sessions = [];
    protected const string Actor = "MelteVio Avalonia";
    protected string Folder { get; } = Directory.CreateTempSubdirectory("renmevik-tests-").FullName;
    // Only explicit key files and RememberKey=false are used, so the key store never reaches libsecret.
    protected LedgerFileManager Files { get; } = new(new LinuxLedgerKeyStore());

    /// <summary>The booking service as MainWindow builds it.</summary>
    protected static BookingService Bookings(LocalLedgerDatabase database) => new(
        new SqliteAccountCatalog(database), new SqliteBookingPeriodGate(database), new SqliteJournalStore(database, Actor));

    protected string PathOf(string name) => Path.Combine(Folder, name);

    protected async Task<LedgerFileSession> OpenAsync(LedgerOpenRequest request)
    {
        var session = (LedgerFileSession)await Files.OpenAsync(request);
        sessions.Add(session);
        return session;
    }

    protected Task<LedgerFileSession> CreatePlainAsync(string name = "buch.ledger") =>
        OpenAsync(new LedgerOpenRequest(LedgerOpenMode.CreateNew, PathOf(name), null, false, null, false));

    protected static async Task<IReadOnlyList<string>> CompanyNamesAsync(LocalLedgerDatabase database) =>
        [.. (await new WorkspaceService(new SqliteWorkspaceStore(database)).GetCompaniesAsync()).Select(x => x.Name)];

    public void Dispose()
    {
        foreach (var session in sessions) session.Dispose();
        Directory.Delete(Folder, recursive: true);
        GC.SuppressFinalize(this);
    }
}
