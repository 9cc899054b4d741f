using Microsoft.EntityFrameworkCore; using Microsoft.EntityFrameworkCore.Design; namespace RenmeVik.Infrastructure.Persistence;
// The design-time factory needs its own throwaway database. It must never
// open the user's real data just to create a model snapshot.
public sealed class DesignTimeLedgerDbContextFactory:IDesignTimeDbContextFactory<LedgerDbContext>
{ public LedgerDbContext CreateDbContext(string[] args)=>new LocalLedgerDatabase(Path.Combine(Path.GetTempPath(),"RenmeVik-design","renmevik.db"),null,false).CreateDbContext(); }
