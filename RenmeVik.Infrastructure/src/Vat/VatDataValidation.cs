/*
 * Confirms that every company's VAT history in a SQLite database can be read through
 * SqliteVatStore, using the caller's connection. Errors other than cancellation or
 * InvalidDataException become one InvalidDataException that keeps the cause.
 */
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Vat;

internal static class VatDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            // The context is built on the given connection rather than a connection string.
            var options = new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options;
            await using var db=new LedgerDbContext(options);
            foreach(var company in await db.Companies.Select(x=>x.Id).ToArrayAsync(ct))
                await SqliteVatStore.ReadAsync(db,company,ct);
        }
        catch(Exception ex) when(ex is not OperationCanceledException and not InvalidDataException)
        {throw new InvalidDataException("UStVA-Historie oder ihre Quellen sind beschädigt.",ex);}
    }
}
