/*
 * Checks every stored e-invoice receipt against its original document and its validation history,
 * using a context opened on the caller's SQLite connection. Each receipt needs exactly one
 * original with the same id and company, of XML or PDF type. It also needs a complete, ordered
 * history of validation rows, each decoded and checked against the original's hash. Any failure
 * other than cancellation surfaces as one InvalidDataException wrapping the cause.
 */
using System.IO;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.EInvoices;

internal static class EInvoiceDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection,CancellationToken ct)
    {
        try
        {
            await using var db=new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>()
                .UseSqlite(connection).Options);
            var receipts=await db.EInvoiceReceipts.AsNoTracking().ToArrayAsync(ct);
            foreach(var receipt in receipts)
            {
                // SingleAsync throws when no document, or more than one, matches both id and
                // company, which the catch below turns into the integrity failure.
                var original=await db.Documents.AsNoTracking().SingleAsync(x=>
                    x.Id==receipt.DocumentId && x.CompanyId==receipt.CompanyId,ct);
                if(original.MediaType is not("application/xml" or "application/pdf")) throw new InvalidDataException("Ungültiger Originaltyp.");
                var rows=await db.EInvoiceValidations.AsNoTracking()
                    .Where(x=>x.DocumentId==receipt.DocumentId).OrderBy(x=>x.Version).ToArrayAsync(ct);
                // A receipt with Version 3 needs exactly three rows, and the loop then requires
                // their versions to be 1, 2 and 3 in order, so a history of 1, 3 fails.
                if(rows.Length!=receipt.Version) throw new InvalidDataException("Prüfhistorie unvollständig.");
                for(int i=0;i<rows.Length;i++)
                {
                    if(rows[i].Version!=i+1 || rows[i].CompanyId!=receipt.CompanyId) throw new InvalidDataException("Prüfhistorienfolge ungültig.");
                    var value=SqliteEInvoiceStore.Decode(rows[i]);
                    SqliteEInvoiceStore.ValidateAssessment(value,original.Sha256);
                    // For an XML original each history row must carry byte-identical XML; PDF
                    // originals skip this comparison.
                    if(original.MediaType=="application/xml" &&
                        !original.Content.AsSpan().SequenceEqual(value.Xml)) throw new InvalidDataException("Original-XML verändert.");
                }
            }
        }
        catch(Exception e) when (e is not OperationCanceledException)
        {throw new InvalidDataException("E-Rechnungs-Archiv hat die Integritätsprüfung nicht bestanden.",e);}
    }
}
