/*
 * Maps the ledger's rows to database tables with Entity Framework Core and guards write-once
 * history at save time. OnModelCreating declares keys, unique indexes, foreign keys and SQL check
 * constraints, and hands the invoice, Datev, e-invoice, banking, VAT, Elster, asset and dunning
 * tables to static Configure helpers. Most relationships join on the pair (Id, CompanyId) through
 * an alternate key, so a child row can only point at a parent of the same company, and each
 * relationship uses DeleteBehavior.Restrict. Both SaveChanges overrides first run ProtectJournal,
 * which rejects any tracked change that would edit or delete protected history before EF sends
 * SQL.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenmeVik.Domain;
using Microsoft.EntityFrameworkCore;
namespace RenmeVik.Infrastructure.Persistence;
/// <summary>
/// Rules are kept in two layers. ProtectJournal and ProtectEInvoices inspect the change tracker
/// before a save. The check constraints, unique indexes and foreign keys below are enforced by the
/// database itself, so they also hold for rows written without this context.
/// </summary>
public sealed class LedgerDbContext:DbContext{
 public LedgerDbContext(DbContextOptions<LedgerDbContext> options):base(options){}
 /// <summary>
 /// The sets are expression-bodied properties that return Set&lt;T&gt;() on each access, so they
 /// need no setter. More sets are declared next to their Configure helpers below.
 /// </summary>
 public DbSet<CompanyRow> Companies=>Set<CompanyRow>();public DbSet<AccountRow> Accounts=>Set<AccountRow>();
 public DbSet<FiscalYearRow> FiscalYears=>Set<FiscalYearRow>();public DbSet<AccountingPeriodRow> AccountingPeriods=>Set<AccountingPeriodRow>();
 public DbSet<JournalEntryRow> JournalEntries=>Set<JournalEntryRow>();public DbSet<JournalLineRow> JournalLines=>Set<JournalLineRow>();
 public DbSet<AuditEventRow> AuditEvents=>Set<AuditEventRow>();
 public DbSet<DocumentRow> Documents=>Set<DocumentRow>();public DbSet<DocumentEventRow> DocumentEvents=>Set<DocumentEventRow>();
 public DbSet<BusinessPartnerRow> BusinessPartners=>Set<BusinessPartnerRow>();public DbSet<PersonalAccountRow> PersonalAccounts=>Set<PersonalAccountRow>();public DbSet<PartnerEventRow> PartnerEvents=>Set<PartnerEventRow>();
 public DbSet<ChartImportRow> ChartImports=>Set<ChartImportRow>();public DbSet<ChartImportAccountRow> ChartImportAccounts=>Set<ChartImportAccountRow>();
 public DbSet<TaxRevisionRow> TaxRevisions=>Set<TaxRevisionRow>();public DbSet<TaxAccountReferenceRow> TaxAccountReferences=>Set<TaxAccountReferenceRow>();
 /// <summary>
 /// EF Core's parameterless SaveChanges() forwards to this overload, so every synchronous save
 /// passes through ProtectJournal. A DomainValidationException thrown there aborts the save before
 /// any SQL is sent and leaves the tracked changes as they were.
 /// </summary>
 public override int SaveChanges(bool acceptAllChangesOnSuccess){ProtectJournal();return base.SaveChanges(acceptAllChangesOnSuccess);}
 /// <summary>
 /// This is the same guard for the asynchronous path, which SaveChangesAsync(CancellationToken)
 /// also reaches. The method is not async, so a refused change throws from this call itself rather
 /// than coming back as a faulted task.
 /// </summary>
 public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,CancellationToken cancellationToken=default){ProtectJournal();return base.SaveChangesAsync(acceptAllChangesOnSuccess,cancellationToken);}
 /// <summary>
 /// DetectChanges runs first because, under snapshot tracking, entities edited through plain
 /// setters stay Unchanged until a scan, and the checks would miss them. Added rows always pass.
 /// Any Modified or Deleted entry of the listed history types is refused. Counter rows for dunning,
 /// PDF, VAT and Elster may be updated but not deleted. Asset and bank entry rows may change only
 /// EventCount, so raising EventCount from 3 to 4 passes while touching CostCents throws. A
 /// business partner may change its profile, but not CompanyId, Number or Role, and may never be
 /// deleted.
 /// </summary>
 void ProtectJournal(){ChangeTracker.DetectChanges();if(ChangeTracker.Entries().Any(x=>x.Entity is JournalEntryRow or JournalLineRow or AuditEventRow or DocumentRow or DocumentEventRow or PersonalAccountRow or PartnerEventRow or ChartImportRow or ChartImportAccountRow or TaxRevisionRow or TaxAccountReferenceRow or InvoiceRow or InvoiceLineRow or InvoiceEventRow or DatevExportRow or DatevExportEventRow or EInvoiceValidationRow or BankImportRow or BankMatchRow or VatRecordRow or VatAmountRow or ElsterRecordRow or ElsterAmountRow or AssetEventRow or DunningRecordRow or DunningPdfRow && x.State is EntityState.Modified or EntityState.Deleted))throw new DomainValidationException("Buchungen, Buchungszeilen, Originalbelege und ihre Historie dürfen nicht geändert oder gelöscht werden.");ProtectEInvoices(); if(ChangeTracker.Entries<DunningPdfStateRow>().Any(x=>x.State==EntityState.Deleted))throw new DomainValidationException("PDF-Historienzähler darf nicht gelöscht werden.");if(ChangeTracker.Entries<DunningStateRow>().Any(x=>x.State==EntityState.Deleted))throw new DomainValidationException("Mahnhistorienzähler darf nicht gelöscht werden.");if(ChangeTracker.Entries<AssetRow>().Any(x=>x.State==EntityState.Deleted||(x.State==EntityState.Modified&&x.Properties.Any(p=>p.IsModified&&p.Metadata.Name!="EventCount"))))throw new DomainValidationException("Anlagenbasis darf nicht geändert oder gelöscht werden; Korrektur als Ereignis erfassen.");if(ChangeTracker.Entries<VatStateRow>().Any(x=>x.State==EntityState.Deleted))throw new DomainValidationException("UStVA-Historienzähler darf nicht gelöscht werden.");if(ChangeTracker.Entries<ElsterStateRow>().Any(x=>x.State==EntityState.Deleted))throw new DomainValidationException("ELSTER-Vorbereitungshistorie darf nicht gelöscht werden.");if(ChangeTracker.Entries<BankEntryRow>().Any(x=>x.State==EntityState.Deleted||(x.State==EntityState.Modified&&x.Properties.Any(p=>p.IsModified&&p.Metadata.Name!="EventCount"))))throw new DomainValidationException("Originale Bankumsätze dürfen nicht geändert oder gelöscht werden.");if(ChangeTracker.Entries<BusinessPartnerRow>().Any(x=>x.State==EntityState.Deleted||(x.State==EntityState.Modified&&new[]{"CompanyId","Number","Role"}.Any(name=>x.Property(name).IsModified))))throw new DomainValidationException("Identität, Nummer und Rolle eines Kunden/Lieferanten dürfen nicht geändert oder gelöscht werden.");}
 /// <summary>
 /// Because every relationship uses Restrict, removing a parent that still has children fails
 /// instead of cascading. Together with ProtectJournal, this keeps referenced history from being
 /// deleted.
 /// </summary>
 protected override void OnModelCreating(ModelBuilder modelBuilder){
  // The check constraint measures the trimmed value, so a name of only spaces satisfies
  // HasMaxLength but is rejected by the database: trim('   ') has length 0, which is outside
  // 1..240.
  modelBuilder.Entity<CompanyRow>(e=>{e.HasKey(x=>x.Id);e.Property(x=>x.Name).IsRequired().HasMaxLength(240);e.ToTable(t=>t.HasCheckConstraint("CK_Company_Name","length(trim(Name)) BETWEEN 1 AND 240"));});
  // The alternate key (Id, CompanyId) exists so other tables can use it as a composite principal
  // key. A foreign key on (AccountId, CompanyId) then only matches an account of the same company.
  // Numbers are unique per company, not globally, Type is limited to 0..4 and IsActive to 0 or 1.
  modelBuilder.Entity<AccountRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Number}).IsUnique();e.Property(x=>x.Number).IsRequired().HasMaxLength(20);e.Property(x=>x.Name).IsRequired().HasMaxLength(240);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_Account_Text","length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240");t.HasCheckConstraint("CK_Account_Type","Type BETWEEN 0 AND 4");t.HasCheckConstraint("CK_Account_Active","IsActive IN (0, 1)");});});
  // Only one fiscal year per company may start on a given day. StartsOn must sort after
  // '0001-01-01', and EndsOn may equal StartsOn for a one-day year.
  modelBuilder.Entity<FiscalYearRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.StartsOn}).IsUnique();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_FiscalYear_Range","StartsOn > '0001-01-01' AND EndsOn >= StartsOn");t.HasCheckConstraint("CK_FiscalYear_Closed","IsClosed IN (0, 1)");});});
  // The fiscal-year link carries CompanyId and points at FiscalYearRow's (Id, CompanyId) key, so a
  // period cannot sit in another company's fiscal year. Start dates are unique per company across
  // all its years, not only within one year.
  modelBuilder.Entity<AccountingPeriodRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.StartsOn}).IsUnique();e.HasOne<FiscalYearRow>().WithMany().HasForeignKey(x=>new{x.FiscalYearId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_Period_Range","StartsOn > '0001-01-01' AND EndsOn >= StartsOn");t.HasCheckConstraint("CK_Period_Closed","IsClosed IN (0, 1)");});});
  // ReversesEntryId is a unique, nullable self-reference, so an entry can be reversed by at most
  // one other entry. In SQLite, a unique index treats NULLs as distinct, so any number of
  // unreversed entries can coexist. The check forbids an entry from reversing itself. Lines hang
  // off (Id, CompanyId), so every line belongs to an entry of the same company.
  modelBuilder.Entity<JournalEntryRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.BookingDate});e.HasIndex(x=>x.ReversesEntryId).IsUnique();e.Property(x=>x.DocumentNumber).IsRequired().HasMaxLength(100);e.Property(x=>x.Description).IsRequired().HasMaxLength(500);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountingPeriodRow>().WithMany().HasForeignKey(x=>new{x.AccountingPeriodId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.ReversesEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasMany(x=>x.Lines).WithOne().HasForeignKey(x=>new{x.JournalEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_Entry_Text","length(trim(DocumentNumber)) BETWEEN 1 AND 100 AND length(trim(Description)) BETWEEN 1 AND 500");t.HasCheckConstraint("CK_Entry_Posted","IsPosted IN (0, 1)");t.HasCheckConstraint("CK_Entry_Reversal","ReversesEntryId IS NULL OR ReversesEntryId <> Id");});});
  // Lines are keyed by entry and Position, so positions are unique within an entry. The account
  // link reuses the line's CompanyId, so the account must belong to the entry's company.
  // CK_Line_Cents requires integer storage and exactly one positive side: Debit 1500 with Credit 0
  // passes, while 0 and 0 fails, and so does 1500 on both sides. It says nothing about whether an
  // entry's lines balance.
  modelBuilder.Entity<JournalLineRow>(e=>{e.HasKey(x=>new{x.JournalEntryId,x.Position});e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_Line_Position","Position >= 0");t.HasCheckConstraint("CK_Line_Cents","typeof(DebitCents) = 'integer' AND typeof(CreditCents) = 'integer' AND ((DebitCents > 0 AND CreditCents = 0) OR (CreditCents > 0 AND DebitCents = 0))");});});
  // The unique index on JournalEntryId allows one audit event per journal entry, and EventType is
  // limited to the posted and reversed values. The read converter stamps DateTimeKind.Utc on
  // values coming back from the database, which does not store the kind. Writes pass the value
  // unchanged, so callers must already hold UTC.
  modelBuilder.Entity<AuditEventRow>(e=>{e.HasKey(x=>x.Id);e.HasIndex(x=>x.JournalEntryId).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.TimestampUtc});e.Property(x=>x.EventType).IsRequired().HasMaxLength(100);e.Property(x=>x.ActorId).IsRequired().HasMaxLength(200);e.Property(x=>x.TimestampUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));e.Property(x=>x.Details).IsRequired();e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_Audit_Text","length(trim(ActorId)) BETWEEN 1 AND 200 AND EventType IN ('JournalEntryPosted', 'JournalEntryReversed') AND length(trim(Details)) > 0"));});
 // Sha256 is unique per company, so one company cannot store the same hash twice. It must be 64
 // upper-case hex characters: the GLOB pattern matches any text with a character outside 0-9A-F,
 // so a lower-case digest fails. Content must be a blob whose length equals ByteCount, from 1 to
 // 20971520 bytes. PreviousDocumentId links to another document of the same company and may not
 // point at itself.
 modelBuilder.Entity<DocumentRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Sha256}).IsUnique();e.Property(x=>x.Content).IsRequired();e.Property(x=>x.FileName).IsRequired().HasMaxLength(240);e.Property(x=>x.MediaType).IsRequired().HasMaxLength(100);e.Property(x=>x.Sha256).IsRequired().HasMaxLength(64);e.Property(x=>x.CreatedUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.HasOne<DocumentRow>().WithMany().HasForeignKey(x=>new{x.PreviousDocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>{t.HasCheckConstraint("CK_Document_Content","typeof(Content) = 'blob' AND ByteCount BETWEEN 1 AND 20971520 AND length(Content) = ByteCount");t.HasCheckConstraint("CK_Document_Metadata","length(trim(FileName)) BETWEEN 1 AND 240 AND length(Sha256) = 64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND MediaType IN ('application/pdf','application/xml','image/png','image/jpeg','image/tiff')");t.HasCheckConstraint("CK_Document_Previous","PreviousDocumentId IS NULL OR PreviousDocumentId <> Id");});});
 // Events are keyed by Sequence alone, so no other column is unique apart from the filtered index
 // below.
 modelBuilder.Entity<DocumentEventRow>(e=>{e.HasKey(x=>x.Sequence);
  // This index serves queries filtered by document and journal entry and ordered by Sequence.
  e.HasIndex(x=>new{x.DocumentId,x.JournalEntryId,x.Sequence});
  // Company-wide reads in Sequence order can use this index.
  e.HasIndex(x=>new{x.CompanyId,x.Sequence});
  // The filter limits uniqueness to Imported rows. Each document has at most one Imported event,
  // while Assigned and Unassigned events may repeat.
  e.HasIndex(x=>x.DocumentId).IsUnique().HasFilter("EventType = 'Imported'");
  e.Property(x=>x.EventType).IsRequired().HasMaxLength(30);
  e.Property(x=>x.Actor).IsRequired().HasMaxLength(200);
  e.Property(x=>x.TimestampUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));
  // Both references carry CompanyId, so an event can only tie a document to a journal entry of the
  // same company. JournalEntryId is nullable, and with one part of a composite key null, that key
  // is not checked.
  e.HasOne<DocumentRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // Imported rows must have no journal entry, and Assigned and Unassigned rows must name one. Any
  // other EventType fails the check, and so does 'Assigned' with JournalEntryId NULL.
  e.ToTable(t=>t.HasCheckConstraint("CK_DocumentEvent_Metadata","length(trim(Actor)) BETWEEN 1 AND 200 AND ((EventType = 'Imported' AND JournalEntryId IS NULL) OR (EventType IN ('Assigned','Unassigned') AND JournalEntryId IS NOT NULL))"));});
 // This alternate key (Id, CompanyId) is the principal for the personal account, partner event,
 // invoice and dunning record links.
 modelBuilder.Entity<BusinessPartnerRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});
  // Business keys are immutable and historical numbers stay permanently reserved.
  e.HasIndex(x=>new{x.CompanyId,x.Number}).IsUnique();e.Property(x=>x.Number).IsRequired().HasMaxLength(20);e.Property(x=>x.Name).IsRequired().HasMaxLength(240);
  // IsRequired makes these columns non-null, but the profile check only bounds their length. An
  // empty Contact, Street or Email is therefore accepted, and only Name must contain a non-blank
  // character.
  e.Property(x=>x.Contact).IsRequired().HasMaxLength(200);e.Property(x=>x.Street).IsRequired().HasMaxLength(240);
  e.Property(x=>x.PostalCode).IsRequired().HasMaxLength(20);
  e.Property(x=>x.City).IsRequired().HasMaxLength(120);e.Property(x=>x.Country).IsRequired().HasMaxLength(100);
  e.Property(x=>x.Email).IsRequired().HasMaxLength(254);e.Property(x=>x.Phone).IsRequired().HasMaxLength(60);
  // Version is an EF concurrency token: an update sends its original value in the WHERE clause and
  // fails with DbUpdateConcurrencyException if another writer changed the row meanwhile. This only
  // detects conflicts if each update also changes Version.
  e.Property(x=>x.Version).IsConcurrencyToken();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);
  // Number is checked untrimmed and allows only A-Z, 0-9, dot, underscore and hyphen, so 'K-1001'
  // passes while 'k1001' and 'K 1001' fail. Role is 1 or 2, and Version must stay within the
  // positive int range.
  e.ToTable(t=>{t.HasCheckConstraint("CK_Partner_Identity","Role IN (1,2) AND Version BETWEEN 1 AND 2147483647 AND IsActive IN (0,1) AND length(Number) BETWEEN 1 AND 20 AND Number NOT GLOB '*[^A-Z0-9._-]*'");t.HasCheckConstraint("CK_Partner_Profile","length(trim(Name)) BETWEEN 1 AND 240 AND length(Contact)<=200 AND length(Street)<=240 AND length(PostalCode)<=20 AND length(City)<=120 AND length(Country)<=100 AND length(Email)<=254 AND length(Phone)<=60");});});
 // Keying by PartnerId gives each partner at most one personal account, and the unique AccountId
 // stops two partners from sharing an account. Both references use CompanyId, so partner and
 // account belong to the same company.
 modelBuilder.Entity<PersonalAccountRow>(e=>{e.HasKey(x=>x.PartnerId);e.HasIndex(x=>x.AccountId).IsUnique();e.HasOne<BusinessPartnerRow>().WithMany().HasForeignKey(x=>new{x.PartnerId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);});
 // The unique (PartnerId, Version) index allows one event per partner version, so two writers
 // recording the same next version collide in the database.
 modelBuilder.Entity<PartnerEventRow>(e=>{e.HasKey(x=>x.Sequence);e.HasIndex(x=>new{x.PartnerId,x.Version}).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.Sequence});e.Property(x=>x.Actor).IsRequired().HasMaxLength(200);e.Property(x=>x.EventType).IsRequired().HasMaxLength(30);e.Property(x=>x.AfterJson).IsRequired();e.Property(x=>x.TimestampUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));
  // Partner history cannot retain a dangling or cross-company reference.
  e.HasOne<BusinessPartnerRow>().WithMany().HasForeignKey(x=>new{x.PartnerId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // AccountId is nullable and, per the check below, is set only on AccountLinked events.
  e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // The check allows three shapes. Created has version 1, no BeforeJson and no account. Updated
  // has a higher version and valid BeforeJson. AccountLinked is the same as Updated plus an
  // AccountId. AfterJson must be valid JSON for every type, and an unknown EventType fails all
  // three branches.
  e.ToTable(t=>t.HasCheckConstraint("CK_PartnerEvent","length(trim(Actor)) BETWEEN 1 AND 200 AND json_valid(AfterJson) AND Version>=1 AND ((EventType='Created' AND Version=1 AND BeforeJson IS NULL AND AccountId IS NULL) OR (EventType='Updated' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NULL) OR (EventType='AccountLinked' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NOT NULL))"));});
 // An import records between 1 and 10000 accounts and a 64-character upper-case hex Sha256, and
 // every text column must be non-blank after trimming. The company link uses CompanyId alone,
 // while import account rows reference the (Id, CompanyId) alternate key.
 modelBuilder.Entity<ChartImportRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.Property(x=>x.Name).IsRequired().HasMaxLength(240);e.Property(x=>x.Edition).IsRequired().HasMaxLength(100);e.Property(x=>x.Source).IsRequired().HasMaxLength(1000);e.Property(x=>x.UsageNote).IsRequired().HasMaxLength(1000);e.Property(x=>x.Sha256).IsRequired().HasMaxLength(64);e.Property(x=>x.Actor).IsRequired().HasMaxLength(200);e.Property(x=>x.TimestampUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_ChartImport","AccountCount BETWEEN 1 AND 10000 AND length(trim(Name)) BETWEEN 1 AND 240 AND length(trim(Edition)) BETWEEN 1 AND 100 AND length(trim(Source)) BETWEEN 1 AND 1000 AND length(trim(UsageNote)) BETWEEN 1 AND 1000 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200"));e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);});
 // Rows are keyed by import and account, so an account appears once per import, and numbers are
 // unique within one import. Both links carry CompanyId, so the import and the account share a
 // company. Type uses the same 0..4 range as AccountRow.
 modelBuilder.Entity<ChartImportAccountRow>(e=>{e.HasKey(x=>new{x.ChartImportId,x.AccountId});e.HasIndex(x=>new{x.ChartImportId,x.Number}).IsUnique();e.Property(x=>x.Number).IsRequired().HasMaxLength(20);e.Property(x=>x.Name).IsRequired().HasMaxLength(240);e.HasOne<ChartImportRow>().WithMany().HasForeignKey(x=>new{x.ChartImportId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_ChartImportAccount","length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240 AND Type BETWEEN 0 AND 4"));});
 // Revision numbers are unique per company and range from 1 to the int maximum. Payload must be
 // valid JSON of at most 5242880 characters, and ReferenceCount lies between 0 and 20000. Nothing
 // here ties ReferenceCount to the number of reference rows.
 modelBuilder.Entity<TaxRevisionRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Version}).IsUnique();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.Payload).IsRequired();e.Property(x=>x.Sha256).IsRequired().HasMaxLength(64);e.Property(x=>x.Actor).IsRequired().HasMaxLength(200);e.Property(x=>x.TimestampUtc).HasConversion(value=>value,value=>DateTime.SpecifyKind(value,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_TaxRevision","ReferenceCount BETWEEN 0 AND 20000 AND Version BETWEEN 1 AND 2147483647 AND json_valid(Payload) AND length(Payload)<=5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 // A revision lists each account at most once, and both links carry CompanyId, so referenced
 // accounts belong to the revision's company.
 modelBuilder.Entity<TaxAccountReferenceRow>(e=>{e.HasKey(x=>new{x.TaxRevisionId,x.AccountId});e.HasOne<TaxRevisionRow>().WithMany().HasForeignKey(x=>new{x.TaxRevisionId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);});
 // The remaining tables are set up by static helpers. EF builds the model after this method
 // returns, so a helper may reference entity types that a later helper configures.
 ConfigureInvoices(modelBuilder);
 ConfigureDatev(modelBuilder);
 ConfigureEInvoices(modelBuilder);
 ConfigureBanking(modelBuilder);
 ConfigureVat(modelBuilder);
 ConfigureElster(modelBuilder);
 ConfigureAssets(modelBuilder);
 ConfigureDunning(modelBuilder);
 ConfigureDunningPdf(modelBuilder);}
 public DbSet<DatevExportRow> DatevExports=>Set<DatevExportRow>();public DbSet<DatevExportEventRow> DatevExportEvents=>Set<DatevExportEventRow>();
 /// <summary>
 /// A Datev export row is keyed by Sequence, and its (Id, CompanyId) alternate key is what export
 /// events point at.
 /// </summary>
 static void ConfigureDatev(ModelBuilder model){
 // ManifestJson must be valid JSON longer than two characters, which excludes '{}' and '[]'.
 // Content must be non-empty, and both Sha256 and ManifestHash must be 64 upper-case hex
 // characters.
 model.Entity<DatevExportRow>(e=>{e.HasKey(x=>x.Sequence);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_DatevExport","json_valid(ManifestJson) AND length(ManifestJson)>2 AND length(Content)>0 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(ManifestHash)=64 AND ManifestHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 // Event versions are positive and unique per export. Status must be WriteStarted, Written or
 // WriteFailed, and Path may hold up to 32767 characters.
 model.Entity<DatevExportEventRow>(e=>{e.HasKey(x=>x.Sequence);e.HasIndex(x=>new{x.ExportId,x.Version}).IsUnique();e.HasOne<DatevExportRow>().WithMany().HasForeignKey(x=>new{x.ExportId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_DatevEvent","Version>0 AND Status IN ('WriteStarted','Written','WriteFailed') AND length(Path) BETWEEN 1 AND 32767 AND length(trim(Actor)) BETWEEN 1 AND 200"));});}
 public DbSet<DunningStateRow> DunningStates=>Set<DunningStateRow>();public DbSet<DunningRecordRow> DunningRecords=>Set<DunningRecordRow>();
 static void ConfigureDunning(ModelBuilder m){
 // Keyed by CompanyId, so each company has at most one dunning counter row, which ProtectJournal
 // lets be updated but not deleted. Count stays between 0 and the int maximum.
 m.Entity<DunningStateRow>(e=>{e.HasKey(x=>x.CompanyId);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_DunningState","Count>=0 AND Count<=2147483647"));});
 // Sequence is unique per company and at least 1. Kinds 1-3 have no RelatedId, while kinds 4-7
 // require one pointing at another record of the same company. Across kinds 4, 6 and 7 together, a
 // given record can be referenced only once, while kind 5 may repeat. Only kind 3 carries
 // RemainingCents, which must then be positive with InvoiceId and PartnerId set; every other kind
 // stores 0. Payload is a blob of 1 to 5242880 bytes, and PreviousHash is either empty or 64
 // characters.
 m.Entity<DunningRecordRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Sequence}).IsUnique();e.HasIndex(x=>x.RelatedId).IsUnique().HasFilter("Kind IN (4,6,7)");e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.InvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<BusinessPartnerRow>().WithMany().HasForeignKey(x=>new{x.PartnerId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<DunningRecordRow>().WithMany().HasForeignKey(x=>new{x.RelatedId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_DunningRecord","Sequence>=1 AND Kind BETWEEN 1 AND 7 AND typeof(RemainingCents)='integer' AND ((Kind=3 AND RemainingCents>0 AND InvoiceId IS NOT NULL AND PartnerId IS NOT NULL) OR (Kind<>3 AND RemainingCents=0)) AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind IN (4,5,6,7) AND RelatedId IS NOT NULL) OR (Kind IN (1,2,3) AND RelatedId IS NULL))"));});}
public DbSet<DunningPdfRow> DunningPdfs=>Set<DunningPdfRow>();public DbSet<DunningPdfStateRow> DunningPdfStates=>Set<DunningPdfStateRow>();
static void ConfigureDunningPdf(ModelBuilder m){
// One PDF counter row per company, which ProtectJournal refuses to delete. Count only needs to be
// non-negative.
m.Entity<DunningPdfStateRow>(e=>{e.HasKey(x=>x.CompanyId);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_DunningPdfState","Count>=0"));});
// DocumentId is both the key and a reference to a dunning record's Id, so each dunning record has
// at most one PDF row. The check requires RendererVersion to be 1 and ByteCount to equal the blob
// length within 100..5242880. Sha256 and SourceSha256 must both be 64 characters, but only Sha256
// is also held to upper-case hex.
m.Entity<DunningPdfRow>(e=>{e.HasKey(x=>x.DocumentId);e.HasIndex(x=>new{x.CompanyId,x.Sequence}).IsUnique();e.HasOne<DunningRecordRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_DunningPdf","Sequence>=1 AND RendererVersion=1 AND typeof(Content)='blob' AND ByteCount=length(Content) AND ByteCount BETWEEN 100 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(SourceSha256)=64 AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 }
 public DbSet<EInvoiceReceiptRow> EInvoiceReceipts=>Set<EInvoiceReceiptRow>();
 public DbSet<EInvoiceValidationRow> EInvoiceValidations=>Set<EInvoiceValidationRow>();
 /// <summary>
 /// Called from ProtectJournal after the general history check. A receipt may be updated in any
 /// column except CompanyId, DocumentId, Actor and ReceivedUtc, and it cannot be deleted.
 /// Validations appear in ProtectJournal's list, so they cannot change at all.
 /// </summary>
 void ProtectEInvoices(){if(ChangeTracker.Entries<EInvoiceReceiptRow>().Any(x=>x.State==EntityState.Deleted||(x.State==EntityState.Modified&&new[]{"CompanyId","DocumentId","Actor","ReceivedUtc"}.Any(n=>x.Property(n).IsModified))))throw new DomainValidationException("E-Rechnungsempfang und frühere Prüfungen dürfen nicht überschrieben werden.");}
 /// <summary>
 /// The receipt shares its key with the stored document, so each document has at most one receipt,
 /// and validations reference its (DocumentId, CompanyId) alternate key. Version is a concurrency
 /// token limited to 1..100000.
 /// </summary>
 static void ConfigureEInvoices(ModelBuilder model){model.Entity<EInvoiceReceiptRow>(e=>{e.HasKey(x=>x.DocumentId);e.HasAlternateKey(x=>new{x.DocumentId,x.CompanyId});e.HasOne<DocumentRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.Version).IsConcurrencyToken();e.Property(x=>x.ReceivedUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_EInvoiceReceipt","Version BETWEEN 1 AND 100000 AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 // Validations are keyed by document and Version, so a document has one validation per Version
 // number. Status is 1..4, and Payload is a blob of up to 67108864 bytes.
 model.Entity<EInvoiceValidationRow>(e=>{e.HasKey(x=>new{x.DocumentId,x.Version});e.HasOne<EInvoiceReceiptRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.DocumentId,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_EInvoiceValidation","Version BETWEEN 1 AND 100000 AND Status BETWEEN 1 AND 4 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 67108864 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200"));});}
 public DbSet<ElsterStateRow> ElsterStates=>Set<ElsterStateRow>();public DbSet<ElsterRecordRow> ElsterRecords=>Set<ElsterRecordRow>();public DbSet<ElsterAmountRow> ElsterAmounts=>Set<ElsterAmountRow>();
 static void ConfigureElster(ModelBuilder model){
 // Keyed by CompanyId: one Elster counter row per company, updatable but not deletable.
 model.Entity<ElsterStateRow>(e=>{e.HasKey(x=>x.CompanyId);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_ElsterState","Count BETWEEN 0 AND 2147483647"));});
 // Records are unique per company by Sequence and by (Kind, SubjectId, Version). Kind decides the
 // links: Vorbereitung needs both a VAT record and a profile record, Profil has neither, and
 // Selbsttest has no VAT record but may name a profile. ProfileRecordId points back into this
 // table within the same company. Payload is a blob of at most 10485760 bytes.
 model.Entity<ElsterRecordRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Sequence}).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.Kind,x.SubjectId,x.Version}).IsUnique();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.HasOne<VatRecordRow>().WithMany().HasForeignKey(x=>new{x.VatRecordId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<ElsterRecordRow>().WithMany().HasForeignKey(x=>new{x.ProfileRecordId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_ElsterRecord","Sequence>=1 AND Version>=1 AND Kind IN ('Profil','Vorbereitung','Selbsttest') AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 10485760 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind='Vorbereitung' AND VatRecordId IS NOT NULL AND ProfileRecordId IS NOT NULL) OR (Kind='Profil' AND VatRecordId IS NULL AND ProfileRecordId IS NULL) OR (Kind='Selbsttest' AND VatRecordId IS NULL))"));});
 // Amounts are keyed by record and a Position of 0..70, and each two-character Code appears once
 // per record. When WholeEuros is 1 the cents must be a multiple of 100, so 12300 passes and 12345
 // fails. With WholeEuros 0, any integer is allowed.
 model.Entity<ElsterAmountRow>(e=>{e.HasKey(x=>new{x.RecordId,x.Position});e.HasIndex(x=>new{x.RecordId,x.Code}).IsUnique();e.HasOne<ElsterRecordRow>().WithMany().HasForeignKey(x=>new{x.RecordId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_ElsterAmount","Position BETWEEN 0 AND 70 AND length(Code)=2 AND typeof(ValueCents)='integer' AND WholeEuros IN (0,1) AND (WholeEuros=0 OR ValueCents%100=0)"));});
 }
 public DbSet<InvoiceRow> Invoices=>Set<InvoiceRow>();public DbSet<InvoiceLineRow> InvoiceLines=>Set<InvoiceLineRow>();public DbSet<InvoiceEventRow> InvoiceEvents=>Set<InvoiceEventRow>();
 static void ConfigureInvoices(ModelBuilder model){
 // An invoice row is identified by company, Kind, NumberScope, NumberKey and RecordVersion, so
 // each number can exist once per version. ProtectJournal refuses updates to invoice rows, so
 // another version can only be stored as a new row.
 model.Entity<InvoiceRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});
  e.HasIndex(x=>new{x.CompanyId,x.Kind,x.NumberScope,x.NumberKey,x.RecordVersion}).IsUnique();
  // ReplacesInvoiceId is unique, so an invoice is replaced by at most one other row. The
  // JournalEntryId index is not unique.
  e.HasIndex(x=>x.ReplacesInvoiceId).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.JournalEntryId});
  e.HasOne<BusinessPartnerRow>().WithMany().HasForeignKey(x=>new{x.PartnerId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.PersonalAccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<DocumentRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // OriginalInvoiceId and ReplacesInvoiceId both point back into this table within the company,
  // and the identity check ties them to Nature and RecordVersion.
  e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.OriginalInvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.ReplacesInvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // Each listed string property is made non-null by name, and the checks below add trimmed-length
  // or format rules for every one of them.
  e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));foreach(var text in new[]{"Number","NumberKey","ServiceDescription","ReviewNote","PartnerSnapshotJson","SnapshotHash","Actor"})e.Property<string>(text).IsRequired();
  // Version 1 has no ReplacesInvoiceId, and later versions must name another invoice. Nature 1 has
  // no OriginalInvoiceId, while Nature 2 must name another invoice. Amounts must balance exactly:
  // NetCents 10000 with TaxCents 1900 requires GrossCents 11900. DueDate may not precede
  // InvoiceDate, LineCount is 1..500, and SnapshotHash must be 64 upper-case hex characters.
  e.ToTable(t=>{t.HasCheckConstraint("CK_Invoice_Identity","Kind IN (1,2) AND Nature IN (1,2) AND length(trim(Number)) BETWEEN 1 AND 100 AND length(NumberKey) BETWEEN 1 AND 100 AND RecordVersion>=1 AND ((RecordVersion=1 AND ReplacesInvoiceId IS NULL) OR (RecordVersion>1 AND ReplacesInvoiceId IS NOT NULL AND ReplacesInvoiceId<>Id)) AND ((Nature=1 AND OriginalInvoiceId IS NULL) OR (Nature=2 AND OriginalInvoiceId IS NOT NULL AND OriginalInvoiceId<>Id))");t.HasCheckConstraint("CK_Invoice_Dates","InvoiceDate>'0001-01-01' AND BookingDate>'0001-01-01' AND DueDate>=InvoiceDate");t.HasCheckConstraint("CK_Invoice_Amounts","typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND typeof(GrossCents)='integer' AND NetCents>0 AND TaxCents>=0 AND GrossCents>=NetCents AND GrossCents-NetCents=TaxCents AND LineCount BETWEEN 1 AND 500");t.HasCheckConstraint("CK_Invoice_Text","length(trim(ServiceDescription)) BETWEEN 1 AND 1000 AND length(trim(ReviewNote)) BETWEEN 1 AND 1000 AND json_valid(PartnerSnapshotJson) AND length(PartnerSnapshotJson)<=16384 AND length(SnapshotHash)=64 AND SnapshotHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");});});
 // Position 0..499 matches the invoice's LineCount maximum of 500. RateBasisPoints is in
 // hundredths of a percent, so 1900 means 19 %. Categories 3 and 4 require rate 0 and tax 0, and
 // any rate of 0 requires tax 0. The check does not compute TaxCents from NetCents and the rate.
 model.Entity<InvoiceLineRow>(e=>{e.HasKey(x=>new{x.InvoiceId,x.Position});e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.InvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.Description).IsRequired();e.Property(x=>x.TaxNote).IsRequired();e.ToTable(t=>t.HasCheckConstraint("CK_InvoiceLine","Position BETWEEN 0 AND 499 AND typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND NetCents>0 AND TaxCents>=0 AND Category BETWEEN 1 AND 4 AND RateBasisPoints BETWEEN 0 AND 10000 AND (Category NOT IN (3,4) OR (RateBasisPoints=0 AND TaxCents=0)) AND (RateBasisPoints<>0 OR TaxCents=0) AND length(trim(Description)) BETWEEN 1 AND 500 AND length(trim(TaxNote)) BETWEEN 1 AND 1000"));});
 // Versions are unique per invoice. The unique ReversesEventId lets an event be reversed at most
 // once, by an event of the same company, and it points at the (Id, CompanyId) alternate key
 // rather than at Sequence.
 model.Entity<InvoiceEventRow>(e=>{e.HasKey(x=>x.Sequence);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.InvoiceId,x.Version}).IsUnique();e.HasIndex(x=>x.ReversesEventId).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.Sequence});e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.InvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<InvoiceRow>().WithMany().HasForeignKey(x=>new{x.CreditInvoiceId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<InvoiceEventRow>().WithMany().HasForeignKey(x=>new{x.ReversesEventId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalEntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.CashAccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // Action decides which columns are set. 1 is the version-1 event with nothing set. 2 needs an
  // amount, a journal entry and a cash account. 3 needs an amount and a journal entry with
  // TaxReviewed 1. 4 needs an amount and a credit invoice other than itself. 5 only names the
  // event it reverses, and 6 sets nothing. Any other Action value fails the check.
  e.Property(x=>x.Actor).IsRequired();e.Property(x=>x.Note).IsRequired();e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_InvoiceEvent","Version>=1 AND EffectiveDate>'0001-01-01' AND typeof(AmountCents)='integer' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action=1 AND Version=1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=2 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NOT NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=3 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=1) OR (Action=4 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NOT NULL AND CreditInvoiceId<>InvoiceId AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=5 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NOT NULL AND TaxReviewed=0) OR (Action=6 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0))"));});}
 public DbSet<VatStateRow> VatStates=>Set<VatStateRow>();public DbSet<VatRecordRow> VatRecords=>Set<VatRecordRow>();public DbSet<VatAmountRow> VatAmounts=>Set<VatAmountRow>();
 static void ConfigureVat(ModelBuilder model){
 // One VAT counter row per company, updatable but not deletable, with Count between 0 and the int
 // maximum.
 model.Entity<VatStateRow>(e=>{e.HasKey(x=>x.CompanyId);e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_VatState","Count>=0 AND Count<=2147483647"));});
 // Records are unique per company by Sequence and by (Kind, SubjectId, Version), with Kind 1..3,
 // and the tax revision link carries CompanyId. PayableCents must be stored as an integer but may
 // be zero or negative. Payload can reach 52428800 bytes.
 model.Entity<VatRecordRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.Sequence}).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.Kind,x.SubjectId,x.Version}).IsUnique();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);e.HasOne<TaxRevisionRow>().WithMany().HasForeignKey(x=>new{x.TaxRevisionId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_VatRecord","Kind IN (1,2,3) AND Sequence>=1 AND Version>=1 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 52428800 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND typeof(PayableCents)='integer' AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 model.Entity<VatAmountRow>(e=>{
  // Amounts are keyed by record and position, so the same position number repeats across records.
  e.HasKey(x=>new{x.RecordId,x.Position});
  e.HasOne<VatRecordRow>().WithMany().HasForeignKey(x=>new{x.RecordId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // Every amount directly proves its posted document line and payment leg.
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // This link has no CompanyId because JournalLineRow's key is (JournalEntryId, Position). The
  // company match comes from the entry link above, which shares JournalId.
  e.HasOne<JournalLineRow>().WithMany().HasForeignKey(x=>new{x.JournalId,x.SourcePosition}).OnDelete(DeleteBehavior.Restrict);
  // PaymentJournalId is a second entry reference within the same company, and the check leaves it
  // unconstrained.
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.PaymentJournalId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // AmountCents must be a non-zero integer and may be negative. TaxDate must fall within the range
  // written in the check, and Code has two or three characters.
  e.ToTable(t=>t.HasCheckConstraint("CK_VatAmount","Position>=0 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND TaxDate BETWEEN '2026-01-01' AND '2027-12-31' AND length(Code) BETWEEN 2 AND 3"));});}
 public DbSet<AssetRow> Assets=>Set<AssetRow>();public DbSet<AssetEventRow> AssetEvents=>Set<AssetEventRow>();
static void ConfigureAssets(ModelBuilder m){
m.Entity<AssetRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.NumberKey}).IsUnique();e.HasOne<CompanyRow>().WithMany().HasForeignKey(x=>x.CompanyId).OnDelete(DeleteBehavior.Restrict);
 // The asset names two accounts, an acquisition entry, the exact acquisition line and a document.
 // The line link uses (AcquisitionJournalId, SourcePosition) without CompanyId, so it relies on
 // the entry link sharing AcquisitionJournalId for the company match.
 e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AssetAccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.ExpenseAccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.AcquisitionJournalId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<JournalLineRow>().WithMany().HasForeignKey(x=>new{x.AcquisitionJournalId,x.SourcePosition}).OnDelete(DeleteBehavior.Restrict);e.HasOne<DocumentRow>().WithMany().HasForeignKey(x=>new{x.DocumentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
 // CostCents must exceed ResidualCents, which is at least 0: cost 100000 with residual 0 passes,
 // but cost equal to residual fails. EventCount is the one column ProtectJournal lets change after
 // insert.
 e.ToTable(t=>t.HasCheckConstraint("CK_Asset","EventCount>=0 AND typeof(CostCents)='integer' AND typeof(ResidualCents)='integer' AND CostCents>ResidualCents AND ResidualCents>=0 AND length(NumberKey) BETWEEN 1 AND 30 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'"));});
// ReversesId targets the alternate key (Id, AssetId, CompanyId), so a reversal can only point at
// an event of the same asset. Actions 4 and 6 must reverse an event, and ReversesId is unique, so
// each event is reversed once. Action 3 needs a journal entry and a positive amount. Action 5 has
// amount, journal and contra account together or none of them. All other actions carry amount 0
// and no journal or contra account. Version is unique per asset.
m.Entity<AssetEventRow>(e=>{e.HasKey(x=>x.Sequence);e.HasAlternateKey(x=>new{x.Id,x.AssetId,x.CompanyId});e.HasIndex(x=>new{x.AssetId,x.Version}).IsUnique();e.HasIndex(x=>x.ReversesId).IsUnique();e.HasIndex(x=>new{x.CompanyId,x.Sequence});e.HasOne<AssetRow>().WithMany().HasForeignKey(x=>new{x.AssetId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AssetEventRow>().WithMany().HasForeignKey(x=>new{x.ReversesId,x.AssetId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.AssetId,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.ContraAccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_AssetEvent","Version>=1 AND Action BETWEEN 1 AND 7 AND Date>'0001-01-01' AND typeof(AmountCents)='integer' AND AmountCents>=0 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action IN (4,6) AND ReversesId IS NOT NULL) OR (Action NOT IN (4,6) AND ReversesId IS NULL)) AND ((Action=3 AND JournalId IS NOT NULL AND AmountCents>0) OR (Action=5 AND ((AmountCents>0 AND JournalId IS NOT NULL AND ContraAccountId IS NOT NULL) OR (AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))) OR (Action NOT IN (3,5) AND AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))"));});}
 public DbSet<BankImportRow> BankImports=>Set<BankImportRow>();public DbSet<BankEntryRow> BankEntries=>Set<BankEntryRow>();public DbSet<BankMatchRow> BankMatches=>Set<BankMatchRow>();
 static void ConfigureBanking(ModelBuilder model){
 // The unique (CompanyId, AccountId, Sha256) index refuses the same content twice for one account.
 // NewCount is 1..10000, so a row with NewCount 0 cannot be stored.
 model.Entity<BankImportRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.AccountId,x.Sha256}).IsUnique();e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));e.ToTable(t=>t.HasCheckConstraint("CK_BankImport","length(Content) BETWEEN 1 AND 10485760 AND NewCount BETWEEN 1 AND 10000 AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(FileName) BETWEEN 1 AND 240 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200"));});
 // An entry whose ExternalAccount and Reference are already stored for the company cannot be
 // inserted again, even from another import. Positions are unique within an import. Amounts are
 // non-zero integers that keep their sign, and ProtectJournal lets only EventCount change later.
 model.Entity<BankEntryRow>(e=>{e.HasKey(x=>x.Id);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>new{x.CompanyId,x.ExternalAccount,x.Reference}).IsUnique();e.HasIndex(x=>new{x.ImportId,x.Position}).IsUnique();e.HasOne<BankImportRow>().WithMany().HasForeignKey(x=>new{x.ImportId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);e.ToTable(t=>t.HasCheckConstraint("CK_BankEntry","Position BETWEEN 0 AND 9999 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND BookingDate>'0001-01-01' AND ValueDate>'0001-01-01' AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(trim(Reference)) BETWEEN 1 AND 140 AND length(Name)<=4000 AND length(CounterAccount)<=4000 AND length(Purpose)<=4000 AND length(EndToEnd)<=4000"));});
 // Matches are keyed by Sequence, and ReversesId is unique, so a match is undone at most once, by
 // another match of the same company.
 model.Entity<BankMatchRow>(e=>{e.HasKey(x=>x.Sequence);e.HasAlternateKey(x=>new{x.Id,x.CompanyId});e.HasIndex(x=>x.ReversesId).IsUnique();
  e.HasOne<BankEntryRow>().WithMany().HasForeignKey(x=>new{x.EntryId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<AccountRow>().WithMany().HasForeignKey(x=>new{x.AccountId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<JournalEntryRow>().WithMany().HasForeignKey(x=>new{x.JournalId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  // PaymentId refers to an invoice event's (Id, CompanyId) alternate key rather than to its
  // Sequence key.
  e.HasOne<InvoiceEventRow>().WithMany().HasForeignKey(x=>new{x.PaymentId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.HasOne<BankMatchRow>().WithMany().HasForeignKey(x=>new{x.ReversesId,x.CompanyId}).HasPrincipalKey(x=>new{x.Id,x.CompanyId}).OnDelete(DeleteBehavior.Restrict);
  e.Property(x=>x.TimestampUtc).HasConversion(v=>v,v=>DateTime.SpecifyKind(v,DateTimeKind.Utc));
  // A normal match (Undo 0) has a positive amount, a journal entry and no reversal, and it needs a
  // payment reference whenever CreatedPayment is set. An undo (Undo 1) has amount 0, no journal
  // entry or payment, CreatedPayment 0, and must name the match it reverses. For example, Undo 1
  // with AmountCents 500 fails.
  e.ToTable(t=>t.HasCheckConstraint("CK_BankMatch","typeof(AmountCents)='integer' AND Date>'0001-01-01' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Undo=0 AND AmountCents>0 AND JournalId IS NOT NULL AND ReversesId IS NULL AND (CreatedPayment=0 OR PaymentId IS NOT NULL)) OR (Undo=1 AND AmountCents=0 AND JournalId IS NULL AND PaymentId IS NULL AND CreatedPayment=0 AND ReversesId IS NOT NULL))"));});}
}
