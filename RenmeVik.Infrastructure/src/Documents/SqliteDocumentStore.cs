/*
 * Keeps document originals as BLOBs in SQLite through EF Core, creating a fresh context from the
 * factory for each call and disposing it afterwards. Reads of the catalog run in one deferred
 * transaction so documents and events come from the same snapshot. Writes go through WriteAsync,
 * which opens an immediate transaction, runs a callback on the context and commits only if the
 * callback returns. Each audit event carries the actor fixed at construction and a timestamp from
 * the injected clock, and whether a document is assigned to an entry is derived from its latest
 * event.
 */
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Documents;

/// <summary>Transactional SQLite BLOB store for document originals.</summary>
public sealed class SqliteDocumentStore(IDbContextFactory<LedgerDbContext> factory,string actor,TimeProvider? clock=null):IDocumentStore
{
 /// <summary>
 /// A blank actor or one over 200 characters throws at construction; the length is checked before
 /// trimming, so padding counts towards the limit. Without a clock the system time is used.
 /// </summary>
 readonly IDbContextFactory<LedgerDbContext> factory=factory;readonly string actor=string.IsNullOrWhiteSpace(actor)||actor.Length>200?throw new ArgumentException("Ein Audit-Akteur mit höchstens 200 Zeichen ist erforderlich."):actor.Trim();readonly TimeProvider time=clock??TimeProvider.System;
 public async Task<DocumentCatalog> LoadAsync(Guid companyId,CancellationToken ct)
 {
  var db=await factory.CreateDbContextAsync(ct);
  try
  {
   await db.Database.OpenConnectionAsync(ct);
   // The cast means this store only works on a SQLite connection. A deferred transaction takes no
   // lock until the first read, and both queries below then see one consistent state.
   var transaction=((Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred:true);
   try
   {
    // Enlisting makes EF run its queries on this transaction; the result may be null, which the
    // finally block allows for.
    var enlistment=await db.Database.UseTransactionAsync(transaction,ct);
    try
    {
     await RequireCompany(db,companyId,ct);
     var documentRows=await db.Documents.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderByDescending(x=>x.CreatedUtc).ThenBy(x=>x.Id).Select(x=>new{x.Id,x.FileName,x.MediaType,x.ByteCount,x.Sha256,x.CreatedUtc,x.PreviousDocumentId}).ToListAsync(ct);
     var eventRows=await db.DocumentEvents.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderBy(x=>x.Sequence).ToListAsync(ct);
     // The transaction only read data, so committing just ends it; the mapping below needs no
     // database.
     await transaction.CommitAsync(ct);
     var documents=documentRows.Select(x=>new DocumentInfo(x.Id,x.FileName,x.MediaType,x.ByteCount,x.Sha256,new DateTimeOffset(x.CreatedUtc),x.PreviousDocumentId)).ToArray();
     var events=eventRows.Select(x=>new DocumentEventInfo(x.Sequence,x.DocumentId,x.JournalEntryId,x.EventType,new DateTimeOffset(x.TimestampUtc),x.Actor)).ToArray();
     return new DocumentCatalog(documents,events);
    }finally{if(enlistment!=null)await enlistment.DisposeAsync();}
   }finally{await transaction.DisposeAsync();}
  }finally{await db.DisposeAsync();}
 }

 /// <summary>Imports one document for one existing company.</summary>
 public Task<DocumentImportResult> AddAsync(OriginalDocument document,CancellationToken ct)
  => WriteAsync(db=>AddIntoAsync(db,document,ct),ct);

 /// <summary>Adds a document within the caller's database context.</summary>
 internal async Task<DocumentImportResult> AddIntoAsync(LedgerDbContext db,OriginalDocument document,CancellationToken ct)
 {
  await RequireCompany(db,document.CompanyId,ct);
  // A null predecessor skips this check; otherwise it must exist under the same company.
  if(document.PreviousDocumentId is not null&&!await db.Documents.AnyAsync(x=>x.Id==document.PreviousDocumentId&&x.CompanyId==document.CompanyId,ct))
   throw new DomainValidationException("Der Vorgängerbeleg fehlt oder gehört einem anderen Mandanten.");
  // Duplicates are detected by hash per company: a match returns the stored id with the flag set,
  // writes no event and ignores document.Id. SingleOrDefault throws if more than one row shares
  // the hash.
  var existing=await db.Documents.Where(x=>x.CompanyId==document.CompanyId&&x.Sha256==document.Sha256).Select(x=>(Guid?)x.Id).SingleOrDefaultAsync(ct);
  if(existing is not null)
   return new DocumentImportResult(existing.Value,true);
  db.Documents.Add(new DocumentRow{Id=document.Id,CompanyId=document.CompanyId,FileName=document.FileName,Content=document.CopyContent(),MediaType=document.MediaType,Sha256=document.Sha256,ByteCount=document.ByteCount,CreatedUtc=document.CreatedAt.UtcDateTime,PreviousDocumentId=document.PreviousDocumentId});
  // Saving here inserts the document row before the Imported event that refers to it; both run in
  // the caller's transaction, so an uncommitted WriteAsync discards both.
  await db.SaveChangesAsync(ct);
  db.DocumentEvents.Add(Event(document.CompanyId,document.Id,null,"Imported"));
  await db.SaveChangesAsync(ct);
  return new DocumentImportResult(document.Id,false);
 }

 /// <summary>Loads one original and verifies its hash and metadata.</summary>
 public async Task<OriginalDocument> ReadAsync(Guid companyId,Guid documentId,CancellationToken ct)
 {
  var db=await factory.CreateDbContextAsync(ct);
  try
  {
   var row=await db.Documents.AsNoTracking().SingleOrDefaultAsync(x=>x.CompanyId==companyId&&x.Id==documentId,ct)??throw new DomainValidationException("Der Beleg fehlt oder gehört einem anderen Mandanten.");
   var document=OriginalDocument.Create(row.Id,row.CompanyId,row.FileName,row.Content,new DateTimeOffset(row.CreatedUtc),row.PreviousDocumentId);
   // A row that exists but whose rebuilt hash, size or media type differs from its stored columns
   // raises InvalidDataException rather than a validation error.
   if(document.Sha256!=row.Sha256||document.ByteCount!=row.ByteCount||document.MediaType!=row.MediaType)
    throw new System.IO.InvalidDataException("Der gespeicherte Beleg hat die Hash-/Metadatenprüfung nicht bestanden.");
   return document;
  }finally{await db.DisposeAsync();}
 }

 public async Task SetAssignmentAsync(Guid companyId,Guid documentId,Guid journalEntryId,bool assigned,CancellationToken ct)
 {
  await WriteAsync(async db=>
  {
   if(!await db.Documents.AnyAsync(x=>x.Id==documentId&&x.CompanyId==companyId,ct)||!await db.JournalEntries.AnyAsync(x=>x.Id==journalEntryId&&x.CompanyId==companyId&&x.IsPosted,ct))
    throw new DomainValidationException("Beleg und festgeschriebene Buchung müssen zum ausgewählten Mandanten gehören.");
   // The newest event for this document and entry decides the state; with no event, latest is null
   // and counts as unassigned. Example: assigned=false with no history throws, as does
   // assigned=true after a latest Assigned.
   var latest=await db.DocumentEvents.Where(x=>x.DocumentId==documentId&&x.JournalEntryId==journalEntryId).OrderByDescending(x=>x.Sequence).Select(x=>x.EventType).FirstOrDefaultAsync(ct);
   if((latest=="Assigned")==assigned)
    throw new DomainValidationException(assigned?"Dieser Beleg ist der Buchung bereits zugeordnet.":"Dieser Beleg ist dieser Buchung nicht zugeordnet.");
   db.DocumentEvents.Add(Event(companyId,documentId,journalEntryId,assigned?"Assigned":"Unassigned"));
   await db.SaveChangesAsync(ct);
   // The value only satisfies WriteAsync's generic signature.
   return true;
  },ct);
 }

 DocumentEventRow Event(Guid company,Guid doc,Guid? entry,string type)
  => new(){CompanyId=company,DocumentId=doc,JournalEntryId=entry,EventType=type,TimestampUtc=time.GetUtcNow().UtcDateTime,Actor=actor};
 static async Task RequireCompany(LedgerDbContext db,Guid company,CancellationToken ct)
 {if(!await db.Companies.AnyAsync(x=>x.Id==company,ct)) throw new DomainValidationException("Der ausgewählte Mandant existiert nicht.");}
 async Task<T> WriteAsync<T>(Func<LedgerDbContext,Task<T>> action,CancellationToken ct)
 {
  var db=await factory.CreateDbContextAsync(ct);
  try
  {
   await db.Database.OpenConnectionAsync(ct);
   // deferred:false starts an immediate transaction, taking the write lock up front so the reads
   // that guard a write and the write itself are not interleaved with another writer. An exception
   // from the action skips the commit, and disposing the transaction then drops its changes.
   var transaction=((Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred:false);
   try{var enlistment=await db.Database.UseTransactionAsync(transaction,ct);try{var result=await action(db);await transaction.CommitAsync(ct);return result;}finally{if(enlistment!=null)await enlistment.DisposeAsync();}}
   finally{await transaction.DisposeAsync();}
  }finally{await db.DisposeAsync();}
 }
}
