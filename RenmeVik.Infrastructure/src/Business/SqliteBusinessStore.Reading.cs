/*
 * Loads a company's business catalog inside one read transaction: its invoices, then its
 * hash-chained business events in revision order, then its newest tax revision. Each event's hash
 * is checked against its predecessor and recomputed before the event is accepted. LoadAsync opens
 * the connection and transaction itself, while ReadAsync runs on a context the caller already set
 * up.
 */
using System.Data.Common;
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Invoices;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    public async Task<BusinessCatalog> LoadAsync(Guid company, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // A deferred transaction takes SQLite's lock at the first read, so the invoice, event and
        // tax reads all see the same database state.
        await using var tx = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(true);
        // Enlists the raw transaction with EF so the LINQ queries in ReadAsync run inside it too.
        await using var use = await db.Database.UseTransactionAsync((DbTransaction)tx, ct);
        var data = await ReadAsync(db, company, ct);
        await ((DbTransaction)tx).CommitAsync(ct);
        return data;
    }
    internal static async Task<BusinessCatalog> ReadAsync(LedgerDbContext db, Guid company, CancellationToken ct)
    {
        var invoices = await SqliteInvoiceStore.ReadAsync(db, company, ct);
        var events = new List<BusinessEvent>();
        await using var cmd = db.Database.GetDbConnection().CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // Transaction is set. It stays null when no transaction is active.
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        cmd.CommandText = "SELECT Revision,EntityId,Kind,Json,PreviousHash,Hash,Timestamp,Actor FROM BusinessEvents WHERE CompanyId=$company ORDER BY Revision";
        var p = cmd.CreateParameter(); p.ParameterName = "$company"; p.Value = company; cmd.Parameters.Add(p);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // The first event's PreviousHash must match this starting value and each later one the
        // prior Hash, so a deleted, reordered or edited row fails the check.
        var previous = "";
        while (await reader.ReadAsync(ct))
        {
            var item = new BusinessEvent(reader.GetInt64(0), Guid.Parse(reader.GetString(1)), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), DateTimeOffset.Parse(reader.GetString(6), System.Globalization.CultureInfo.InvariantCulture), reader.GetString(7));
            if (item.PreviousHash != previous || Hash(company, item) != item.Hash)
                throw new InvalidDataException("Geschäftsvorgang hat die Integritätsprüfung nicht bestanden.");
            events.Add(item); previous = item.Hash;
        }
        await reader.DisposeAsync();
        // Only the highest Version counts, and tax is null when the company has no rows.
        var tax = await db.TaxRevisions.AsNoTracking().Where(x => x.CompanyId == company).OrderByDescending(x => x.Version).FirstOrDefaultAsync(ct);
        // Revision is the last event's, for example 5 after events 1 to 5, or 0 with no events.
        return new(company, events.LastOrDefault()?.Revision ?? 0, events, invoices)
        { Tax = tax is null ? null : new TaxRevision(tax.Version, SqliteConfigurationStore.ReadRevision(tax.Payload, tax.Sha256), new(tax.TimestampUtc), tax.Actor) };
    }
}
