/*
 * Keeps each company's receipt batch as an append-only, hash-chained event log in SQLite, and
 * rebuilds the batch state by replaying and verifying every event in revision order. Loading
 * replays the log in a deferred transaction and attaches the current incoming invoices that
 * reference an original. Appends and imports take an immediate transaction, replay again and
 * reject a stale revision. They apply the change through StoredReceiptBatchRules, check the
 * document references and insert a new event chained to the head hash. Import archives the
 * original through SqliteDocumentStore on the same context, so the document row and the batch
 * event commit together.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenmeVik.Application.Documents;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Documents;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Infrastructure.Persistence;
namespace RenmeVik.Infrastructure.Documents;

public sealed class SqliteReceiptBatchStore : IReceiptBatchStore, IReceiptBatchImporter
{
    /// <summary>
    /// Writing omits nulls and skips read-only properties; reading rejects payload properties that
    /// ReceiptBatchChange does not map, so a stored event with unknown fields fails replay.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IgnoreReadOnlyProperties = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// The actor is checked on every append rather than here, and a null clock falls back to system
    /// time wherever a timestamp is needed.
    /// </summary>
    private IDbContextFactory<LedgerDbContext> factory; private string actor; private TimeProvider? clock;
    public SqliteReceiptBatchStore(IDbContextFactory<LedgerDbContext> factory,string actor,TimeProvider? clock=null)
    {this.factory=factory;this.actor=actor;this.clock=clock;}

    public async Task<StoredReceiptBatch> LoadAsync(Guid company,CancellationToken ct=default)
    {
        // The connection is opened explicitly so the raw SqliteCommands and EF share one
        // connection, and UseTransactionAsync enlists EF so RequireCompany runs in the same
        // transaction as the replay.
        await using var db=await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        await using var tx=((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred:true);
        await using var use=await db.Database.UseTransactionAsync(tx,ct);
        await RequireCompany(db,company,ct);
        var state=await ReadAsync((SqliteConnection)db.Database.GetDbConnection(),tx,company,ct);
        var documents=new List<ReceiptBatchDocument>();
        // Only the latest revision of each document entity counts. Of those, only incoming invoices that
        // reference an original and are not cancelled are returned.
        await using var cmd=Command((SqliteConnection)db.Database.GetDbConnection(),tx,"SELECT Json FROM BusinessEvents e WHERE CompanyId=$c AND Kind='document' AND Revision=(SELECT max(Revision) FROM BusinessEvents x WHERE x.CompanyId=e.CompanyId AND x.EntityId=e.EntityId AND x.Kind='document')",("$c",company));
        await using(var reader=await cmd.ExecuteReaderAsync(ct))
        {
            while(await reader.ReadAsync(ct))
            {var m=JsonSerializer.Deserialize<SalesDocument>(reader.GetString(0))??throw new InvalidDataException("Rechnungsstand fehlt.");if(m.Kind==SalesKind.Incoming&&m.OriginalDocumentId is {} original&&m.State!=DocumentState.Cancelled)documents.Add(new ReceiptBatchDocument(m.Id,original,m.State==DocumentState.Issued));}
        }
        await tx.CommitAsync(ct);
        // Only the Documents list is replaced; revision and items come from the verified replay.
        return state with{Documents=documents};
    }

    public async Task<long> AppendAsync(Guid company,long revision,ReceiptBatchChange change,CancellationToken ct=default)
    {
        // The 200-character limit matches the actor length that ReadAsync accepts on replay.
        var who=BusinessRules.Text(actor,200,"Akteur",false);
        var payload=JsonSerializer.Serialize(change,Json);
        // ReadAsync rejects payloads over 16,777,216 UTF-8 bytes, so the size is checked before
        // any transaction is opened, which keeps an event that could not be replayed from being
        // written.
        if(Encoding.UTF8.GetByteCount(payload)>16777216)throw new RenmeVik.Domain.DomainValidationException("Stapel-Lesevorschlag ist zum Speichern zu groß. Original bleibt erhalten; manuell erfassen.");
        await using var db=await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // A non-deferred transaction takes the write lock at once, so the revision check and the
        // insert cannot interleave with another writer.
        await using var tx=((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred:false);
        await using var use=await db.Database.UseTransactionAsync(tx,ct);
        await RequireCompany(db,company,ct);
        var state=await ReadAsync((SqliteConnection)db.Database.GetDbConnection(),tx,company,ct);
        // Optimistic concurrency: a caller that loaded revision 4 after another append made it 5
        // is rejected and must reload.
        if(state.Revision!=revision)throw new RenmeVik.Domain.DomainValidationException("Stapel wurde inzwischen geändert. Gespeicherten Prüfstand neu laden.");
        var next=await AppendInto((SqliteConnection)db.Database.GetDbConnection(),tx,company,state,change,payload,who,ct);
        await tx.CommitAsync(ct);
        return next;
    }

    public async Task<ReceiptBatchImportResult> ImportAsync(Guid company,long revision,Guid itemId,CancellationToken ct)
    {
        // The first check avoids reading the file for a stale request; the state is checked again
        // under the write lock, because it can change in between.
        var b=await LoadAsync(company,ct);if(b.Revision!=revision)throw new RenmeVik.Domain.DomainValidationException("Stapel wurde inzwischen geändert. Neu laden.");
        var item=b.Items.SingleOrDefault(i=>i.Id==itemId)??throw new RenmeVik.Domain.DomainValidationException("Stapeleintrag fehlt.");
        // An item that is already linked returns its document and the unchanged revision without
        // writing an event, so repeating an import has no further effect.
        if(item.DocumentId is {} existing)return new ReceiptBatchImportResult(existing,item.AlreadyExists,revision);
        var content=await new LocalDocumentFiles().ReadAsync(item.FilePath,ct);
        // The file is read and the original built before the write transaction starts.
        var original=OriginalDocument.Create(Guid.NewGuid(),company,content.FileName,content.Content,(clock??TimeProvider.System).GetUtcNow());
        await using var db=await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        await using var tx=((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred:false);
        await using var use=await db.Database.UseTransactionAsync(tx,ct);
        await RequireCompany(db,company,ct);
        var state=await ReadAsync((SqliteConnection)db.Database.GetDbConnection(),tx,company,ct);
        if(state.Revision!=revision)throw new RenmeVik.Domain.DomainValidationException("Stapel wurde inzwischen geändert. Neu laden.");
        // AddIntoAsync uses the same context and transaction, so the archived original and the
        // batch update commit or roll back together; AlreadyExists is carried through to the item
        // and the result.
        var result=await new SqliteDocumentStore(factory,actor,clock).AddIntoAsync(db,original,ct);
        var update=new ReceiptBatchUpdate(item.Id,ReceiptBatchState.Importing,result.DocumentId,result.AlreadyExists,"Original und Stapelbezug gemeinsam archiviert; Einlesen fortsetzen.");
        var append=new ReceiptBatchChange("update",null,update);
        var next=await AppendInto((SqliteConnection)db.Database.GetDbConnection(),tx,company,state,append,JsonSerializer.Serialize(append,Json),BusinessRules.Text(actor,200,"Akteur",false),ct);
        await tx.CommitAsync(ct);return new ReceiptBatchImportResult(result.DocumentId,result.AlreadyExists,next);
    }

    private async Task<long> AppendInto(SqliteConnection connection,SqliteTransaction tx,Guid company,StoredReceiptBatch state,ReceiptBatchChange change,string payload,string who,CancellationToken ct)
    {
        // Apply is called with false here and with true during replay in ReadAsync.
        var next=StoredReceiptBatchRules.Apply(company,state,change,false);
        // The references are verified against the state the change would produce, before anything
        // is inserted.
        await CheckReferences(connection,tx,company,next,ct);
        // Without a head row the previous hash is empty, which is the same starting value
        // ReadAsync uses for the first event.
        string previous="";await using var head=Command(connection,tx,"SELECT Hash FROM ReceiptBatchHeads WHERE CompanyId=$c",("$c",company));previous=(string?)await head.ExecuteScalarAsync(ct)??"";
        // The round-trip "O" format of a UTC time gives a +00:00 offset, which ReadAsync requires
        // on replay.
        var time=(clock??TimeProvider.System).GetUtcNow().ToString("O",CultureInfo.InvariantCulture);
        // The hash covers the previous hash, so altering or removing any earlier event breaks
        // every later link.
        var hash=Hash(company,next.Revision,change.Kind,payload,previous,time,who);
        await using var insert=Command(connection,tx,"INSERT INTO ReceiptBatchEvents(CompanyId,Revision,Kind,Payload,PreviousHash,Hash,Timestamp,Actor) VALUES($c,$r,$k,$p,$old,$hash,$time,$actor)",("$c",company),("$r",next.Revision),("$k",change.Kind),("$p",payload),("$old",previous),("$hash",hash),("$time",time),("$actor",who));
        await insert.ExecuteNonQueryAsync(ct);return next.Revision;
    }

    internal static async Task ValidateAsync(SqliteConnection connection,CancellationToken ct)
    {
        // All company ids are collected and the reader is closed before the per-company replay
        // issues further commands on the same connection.
        var companies=new List<Guid>();await using(var list=Command(connection,null,"SELECT Id FROM Companies"))await using(var r=await list.ExecuteReaderAsync(ct))while(await r.ReadAsync(ct))companies.Add(Guid.Parse(r.GetString(0)));
        // This runs with no transaction, and the first inconsistent company stops validation with
        // an exception.
        foreach(var company in companies){var state=await ReadAsync(connection,null,company,ct);await CheckReferences(connection,null,company,state,ct);}
    }

    private static async Task<StoredReceiptBatch> ReadAsync(SqliteConnection connection,SqliteTransaction? tx,Guid company,CancellationToken ct)
    {
        // Replay starts from revision 0 with an empty previous hash, so the first event must be
        // revision 1 and carry an empty PreviousHash.
        var state=new StoredReceiptBatch(0,Array.Empty<StoredReceiptBatchItem>());var previous="";
        var originals=new Dictionary<Guid,(string Hash,string Name)>();
        // The snapshot of archived originals is taken once per replay; a duplicated Id would make
        // Add throw.
        await using(var docs=Command(connection,tx,"SELECT Id,Sha256,FileName FROM Documents WHERE CompanyId=$c",("$c",company)))await using(var reader=await docs.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))originals.Add(Guid.Parse(reader.GetString(0)),(reader.GetString(1),reader.GetString(2)));
        await using(var events=Command(connection,tx,"SELECT Revision,Kind,Payload,PreviousHash,Hash,Timestamp,Actor FROM ReceiptBatchEvents WHERE CompanyId=$c ORDER BY Revision",("$c",company)))
        await using(var reader=await events.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))
        {
            var revision=reader.GetInt64(0);var kind=reader.GetString(1);var payload=reader.GetString(2);var previousHash=reader.GetString(3);var hash=reader.GetString(4);var time=reader.GetString(5);var actor=reader.GetString(6);
            // Each row must continue the sequence (after 3 comes 4), link to the prior hash,
            // respect the size limit, reproduce its own hash, carry a UTC round-trip timestamp and
            // have an actor of 1 to 200 characters.
            if(revision!=state.Revision+1||previousHash!=previous||Encoding.UTF8.GetByteCount(payload)>16777216||hash!=Hash(company,revision,kind,payload,previousHash,time,actor)||!DateTimeOffset.TryParseExact(time,"O",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsedTime)||parsedTime.Offset!=TimeSpan.Zero||actor.Length is<1 or>200)throw new InvalidDataException("Stapelereignisse oder Hashkette beschädigt.");
            try
            {
                var change=JsonSerializer.Deserialize<ReceiptBatchChange>(payload,Json)??throw new InvalidDataException("Stapelereignis fehlt.");
                // The stored Kind column must agree with the kind inside the payload, since both
                // feed the hash separately.
                if(change.Kind!=kind)throw new InvalidDataException("Stapelereignis passt nicht zum Typ.");
                state=StoredReceiptBatchRules.Apply(company,state,change,true);
                // After every event, each linked item must still match the archived original's
                // SHA-256 and file name, so history cannot point at a different file.
                foreach(var item in state.Items.Where(i=>i.DocumentId is not null))
                    if(!originals.TryGetValue(item.DocumentId!.Value,out var original)||(item.Receipt is not null&&(item.Receipt.Sha256!=original.Hash||item.Receipt.FileName!=original.Name)))throw new InvalidDataException("Historischer Stapelbezug widerspricht dem Original.");
            }
            catch(Exception ex)when(ex is JsonException or RenmeVik.Domain.DomainValidationException or ArgumentException or NullReferenceException){throw new InvalidDataException("Gespeicherter Stapelstand ist ungültig.",ex);}
            // The chain moves forward only after the event has been applied without error.
            previous=hash;
        }
        // The head row must agree with the last replayed revision and hash; a missing head is
        // accepted only for an empty log.
        await using(var head=Command(connection,tx,"SELECT Revision,Hash FROM ReceiptBatchHeads WHERE CompanyId=$c",("$c",company)))
        await using(var h=await head.ExecuteReaderAsync(ct))
        {if(await h.ReadAsync(ct)){if(h.GetInt64(0)!=state.Revision||h.GetString(1)!=previous)throw new InvalidDataException("Stapel-Historienzähler widerspricht den Ereignissen.");}else if(state.Revision!=0)throw new InvalidDataException("Stapel-Historienzähler fehlt.");}
        return state;
    }
    /// <summary>
    /// Each linked item is looked up with both company and id, so a document of another company
    /// counts as missing.
    /// </summary>
    private static async Task CheckReferences(SqliteConnection c,SqliteTransaction? tx,Guid company,StoredReceiptBatch state,CancellationToken ct)
    {
        foreach(var item in state.Items.Where(i=>i.DocumentId is not null))
        {
            await using var cmd=Command(c,tx,"SELECT Sha256,FileName FROM Documents WHERE CompanyId=$c AND Id=$id",("$c",company),("$id",item.DocumentId!.Value));
            await using var reader=await cmd.ExecuteReaderAsync(ct);
            if(!await reader.ReadAsync(ct)||(item.Receipt is not null&&(item.Receipt.Sha256!=reader.GetString(0)||item.Receipt.FileName!=reader.GetString(1))))throw new InvalidDataException("Stapeloriginal fehlt, gehört einem anderen Mandanten oder hat abweichende Metadaten.");
        }
    }
    private static Task RequireCompany(LedgerDbContext db,Guid company,CancellationToken ct)
        =>Require(db,company,ct);
    /// <summary>
    /// Guid.Empty is rejected before any query is made.
    /// </summary>
    private static async Task Require(LedgerDbContext db,Guid company,CancellationToken ct){if(company==Guid.Empty||!await db.Companies.AnyAsync(c=>c.Id==company,ct))throw new RenmeVik.Domain.DomainValidationException("Stapelmandant fehlt.");}
    /// <summary>
    /// The fields are serialized as a JSON string array before hashing, so field boundaries stay
    /// distinct ("ab","c" hashes differently from "a","bc"); the digest is uppercase hex.
    /// </summary>
    private static string Hash(Guid company,long revision,string kind,string payload,string previous,string timestamp,string actor)
        =>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize<string[]>([company.ToString("D"),revision.ToString(CultureInfo.InvariantCulture),kind,payload,previous,timestamp,actor]))));
    /// <summary>
    /// Guid parameters are bound as uppercase hyphenated strings rather than Guid values, so the
    /// SQL compares them as text in that form.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c,SqliteTransaction? tx,string sql,params (string Name,object Value)[] parameters)
    {var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;foreach(var p in parameters)cmd.Parameters.AddWithValue(p.Name,p.Value is Guid g?g.ToString().ToUpperInvariant():(object)p.Value);return cmd;}
}
