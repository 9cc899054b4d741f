/*
 * Describes the ledger's complete relational model as SQLite tables, so that Entity Framework Core
 * migrations can compare the context's current model against it. BuildModel first declares each
 * entity's columns, keys, indexes and table-level CHECK rules. A second pass over the same entity
 * names then adds the foreign keys between them, and a final block names the one navigation. Every
 * table except Companies has a CompanyId. Every foreign key pairs its target with that CompanyId,
 * except the two that point straight at a journal line's primary key, so a row can only reference
 * rows of its own company. Every relationship uses DeleteBehavior.Restrict, so no delete ever
 * cascades.
 */
using System;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Binds this snapshot to LedgerDbContext. Migration commands read it as the last recorded
    /// model of that context when they compute the next schema change.
    /// </summary>
    [DbContext(typeof(LedgerDbContext))]
    internal class LedgerDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entities are addressed by full type-name strings and properties by name. The shape
        /// recorded here therefore does not depend on the members the row classes have now. Every
        /// entity is declared before the relationship section below refers to it.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "10.0.13");

            // Chart-of-accounts rows. The bool and the int Type have no native SQLite type, so the
            // CHECK rules below keep their stored integers in range.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    // Guid keys are stored as TEXT. ValueGeneratedOnAdd lets EF Core create a new
                    // Guid on the client when a row is added with an empty Id, rather than asking
                    // the database for one.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // HasMaxLength is kept in the model, but SQLite does not enforce declared TEXT
                    // lengths. The CHECK rule on this table is what actually limits Name to 240
                    // characters.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Account numbers are unique only within one company. Two companies may both
                    // use the same number, but a second insert of the same number for one company
                    // fails.
                    b.HasIndex("CompanyId", "Number")
                        .IsUnique();

                    b.ToTable("Accounts", t =>
                        {
                            // SQLite stores the bool as INTEGER and would accept any integer. This
                            // rule pins IsActive to exactly 0 or 1, so a raw UPDATE setting it to
                            // 2 is rejected.
                            t.HasCheckConstraint("CK_Account_Active", "IsActive IN (0, 1)");
                            // Both texts are trimmed before their length is measured, so
                            // whitespace-only values fail. A Number of three spaces trims to
                            // length 0 and is rejected, while a 21-character Number fails the
                            // upper bound.
                            t.HasCheckConstraint("CK_Account_Text", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240");
                            // Type is an integer code in the range 0 to 4. The same range is
                            // repeated on ChartImportAccounts, so the two must be changed
                            // together.
                            t.HasCheckConstraint("CK_Account_Type", "Type BETWEEN 0 AND 4");
                        });
                });

            // Accounting periods belong to a fiscal year of the same company. The composite
            // foreign key declared later enforces that.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // EF Core's SQLite provider writes DateOnly as yyyy-MM-dd text. Plain string
                    // comparisons in the CHECK rules therefore order dates correctly.
                    b.Property<DateOnly>("EndsOn")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("FiscalYearId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsClosed")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("StartsOn")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Two periods of one company cannot start on the same day, even when they sit
                    // in different fiscal years, because FiscalYearId is not part of this unique
                    // index.
                    b.HasIndex("CompanyId", "StartsOn")
                        .IsUnique();

                    // This index supports the (FiscalYearId, CompanyId) foreign key, so lookups
                    // and the Restrict check against FiscalYears do not scan the table.
                    b.HasIndex("FiscalYearId", "CompanyId");

                    b.ToTable("AccountingPeriods", t =>
                        {
                            t.HasCheckConstraint("CK_Period_Closed", "IsClosed IN (0, 1)");
                            // '0001-01-01' is DateOnly's default value, so the strict greater-than
                            // rejects a start date that was never set. EndsOn >= StartsOn allows a
                            // single-day period, where start equals end, but rejects an end before
                            // the start.
                            t.HasCheckConstraint("CK_Period_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                        });
                });

            // An append-only event log per asset. Each row records one action with an amount,
            // optional journal and contra account, a payload blob and a pair of SHA-256 hex
            // strings.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AssetEventRow", b =>
                {
                    // The database assigns this INTEGER key on insert, so rows get increasing
                    // numbers in insertion order. The (CompanyId, Sequence) index below lets one
                    // company's events be read in that order.
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Action")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("AmountCents")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("AssetId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ContraAccountId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT");

                    // Id is not the key here; Sequence is. Id exists so that ReversesId can name
                    // an event by Guid through the (Id, AssetId, CompanyId) alternate key declared
                    // in the relationship section.
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("JournalId")
                        .HasColumnType("TEXT");

                    // Payload is required, and the CHECK rule demands a real blob between 1 and
                    // 16384 bytes. An empty array or a text value is therefore rejected.
                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // PreviousHash is either the empty string or a 64-character digest. It is
                    // required, so NULL is not accepted.
                    b.Property<string>("PreviousHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReversesId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    // Version counts this asset's events. Together with the unique (AssetId,
                    // Version) index it orders them per asset.
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Sequence");

                    // At most one event can reverse a given event. SQLite unique indexes treat
                    // NULLs as distinct, so any number of events that reverse nothing can coexist.
                    b.HasIndex("ReversesId")
                        .IsUnique();

                    b.HasIndex("AssetId", "CompanyId");

                    // Two writers that both compute the same next Version for an asset cannot both
                    // succeed: the second insert violates this index and fails instead of silently
                    // interleaving.
                    b.HasIndex("AssetId", "Version")
                        .IsUnique();

                    b.HasIndex("CompanyId", "Sequence");

                    b.HasIndex("ContraAccountId", "CompanyId");

                    b.HasIndex("JournalId", "CompanyId");

                    // This index backs the three-column self-reference, so a reversal must point
                    // at an event of the same asset and the same company.
                    b.HasIndex("ReversesId", "AssetId", "CompanyId");

                    b.ToTable("AssetEvents", t =>
                        {
                            // Action must be 1 to 7. Actions 4 and 6 need ReversesId and every
                            // other action forbids it. Action 3 needs a journal and a positive
                            // amount. Action 5 is either posted, with a positive amount, a journal
                            // and a contra account, or zero with neither. Every remaining action
                            // carries amount 0, no journal and no contra account. Example: Action
                            // 5 with AmountCents 2500 and JournalId set but no ContraAccountId
                            // matches no branch and fails. The same action with 0 and both fields
                            // NULL passes.
                            t.HasCheckConstraint("CK_AssetEvent", "Version>=1 AND Action BETWEEN 1 AND 7 AND Date>'0001-01-01' AND typeof(AmountCents)='integer' AND AmountCents>=0 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action IN (4,6) AND ReversesId IS NOT NULL) OR (Action NOT IN (4,6) AND ReversesId IS NULL)) AND ((Action=3 AND JournalId IS NOT NULL AND AmountCents>0) OR (Action=5 AND ((AmountCents>0 AND JournalId IS NOT NULL AND ContraAccountId IS NOT NULL) OR (AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))) OR (Action NOT IN (3,5) AND AmountCents=0 AND JournalId IS NULL AND ContraAccountId IS NULL))");
                        });
                });

            // Fixed-asset master rows. Each asset is tied to the journal entry and the specific
            // journal line that acquired it, plus an asset account and an expense account.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AssetRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AcquisitionJournalId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AssetAccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CostCents")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("DocumentId")
                        .HasColumnType("TEXT");

                    // EventCount has no link to AssetEvents in the schema. The CHECK rule only
                    // keeps it non-negative.
                    b.Property<int>("EventCount")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ExpenseAccountId")
                        .HasColumnType("TEXT");

                    // NumberKey is unique per company and limited to 1 to 30 characters by the
                    // CHECK rule. It is not trimmed, so spaces count toward the length.
                    b.Property<string>("NumberKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long>("ResidualCents")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SourcePosition together with AcquisitionJournalId forms the key of one
                    // JournalLines row, so an asset is anchored to a single line of its
                    // acquisition entry.
                    b.Property<int>("SourcePosition")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AcquisitionJournalId", "CompanyId");

                    // This index supports the foreign key onto JournalLines' primary key
                    // (JournalEntryId, Position).
                    b.HasIndex("AcquisitionJournalId", "SourcePosition");

                    b.HasIndex("AssetAccountId", "CompanyId");

                    b.HasIndex("CompanyId", "NumberKey")
                        .IsUnique();

                    b.HasIndex("DocumentId", "CompanyId");

                    b.HasIndex("ExpenseAccountId", "CompanyId");

                    b.ToTable("Assets", t =>
                        {
                            // CostCents must exceed ResidualCents, and ResidualCents must be at
                            // least 0, so cost is at least 1 cent. Example: cost 100000 with
                            // residual 0 passes; residual 100000 equal to cost fails. typeof()
                            // checks stop text or real values slipping into the cent columns. GLOB
                            // '*[^0-9A-F]*' matches any character outside uppercase hex, so NOT
                            // GLOB admits only uppercase hex digits and a lowercase digest is
                            // rejected.
                            t.HasCheckConstraint("CK_Asset", "EventCount>=0 AND typeof(CostCents)='integer' AND typeof(ResidualCents)='integer' AND CostCents>ResidualCents AND ResidualCents>=0 AND length(NumberKey) BETWEEN 1 AND 30 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 16384 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'");
                        });
                });

            // Audit trail rows, one per journal entry, carrying the actor, an event type and
            // free-text details.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AuditEventRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActorId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JournalEntryId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique JournalEntryId index allows exactly one audit row per journal
                    // entry. A second event for the same entry, for example a later reversal
                    // record, cannot be inserted against that entry.
                    b.HasIndex("JournalEntryId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "TimestampUtc");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.ToTable("AuditEvents", t =>
                        {
                            // EventType is restricted to the two listed strings, compared
                            // case-sensitively. Details must contain at least one non-space
                            // character.
                            t.HasCheckConstraint("CK_Audit_Text", "length(trim(ActorId)) BETWEEN 1 AND 200 AND EventType IN ('JournalEntryPosted', 'JournalEntryReversed') AND length(trim(Details)) > 0");
                        });
                });

            // Individual bank statement lines. Each belongs to one import and one ledger account.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankEntryRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<long>("AmountCents")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("BookingDate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CounterAccount")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EndToEnd")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("EventCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExternalAccount")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ImportId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Position is the line's index within its import, in the range 0 to 9999. That
                    // matches BankImports' NewCount maximum of 10000 lines.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Purpose")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Reversal")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("ValueDate")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("ImportId", "CompanyId");

                    // Within one import each position is used once. Re-inserting the same line
                    // number for an import fails.
                    b.HasIndex("ImportId", "Position")
                        .IsUnique();

                    // A (ExternalAccount, Reference) pair can appear only once per company, across
                    // all imports. A statement line already stored under an earlier import cannot
                    // be inserted again.
                    b.HasIndex("CompanyId", "ExternalAccount", "Reference")
                        .IsUnique();

                    b.ToTable("BankEntries", t =>
                        {
                            // AmountCents may be negative or positive but never zero. Name,
                            // CounterAccount, Purpose and EndToEnd may be empty, because only
                            // their upper length of 4000 is checked. ExternalAccount and Reference
                            // must contain visible text.
                            t.HasCheckConstraint("CK_BankEntry", "Position BETWEEN 0 AND 9999 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND BookingDate>'0001-01-01' AND ValueDate>'0001-01-01' AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(trim(Reference)) BETWEEN 1 AND 140 AND length(Name)<=4000 AND length(CounterAccount)<=4000 AND length(Purpose)<=4000 AND length(EndToEnd)<=4000");
                        });
                });

            // One row per imported bank file, holding its raw bytes and hash.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankImportRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // Content is limited to 1 to 10485760 bytes, that is 10 MiB.
                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("ExternalAccount")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // NewCount must be at least 1, so a file that yields no new entries cannot be
                    // recorded as an import.
                    b.Property<int>("NewCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId", "CompanyId");

                    // The same file bytes, identified by Sha256, can be imported only once per
                    // company and account. The same file for a different account is allowed.
                    b.HasIndex("CompanyId", "AccountId", "Sha256")
                        .IsUnique();

                    b.ToTable("BankImports", t =>
                        {
                            // Sha256 must be 64 uppercase hex characters; the same GLOB test as on
                            // Assets rejects lowercase. FileName is measured untrimmed, between 1
                            // and 240 characters.
                            t.HasCheckConstraint("CK_BankImport", "length(Content) BETWEEN 1 AND 10485760 AND NewCount BETWEEN 1 AND 10000 AND length(trim(ExternalAccount)) BETWEEN 1 AND 100 AND length(FileName) BETWEEN 1 AND 240 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // Matches between bank entries and invoices, kept as an append-only log. An undo is a
            // new row pointing back at the row it undoes.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankMatchRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("AmountCents")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("CreatedPayment")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("EntryId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // InvoiceRevision has no CHECK rule or foreign key here.
                    b.Property<long>("InvoiceRevision")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("JournalId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PaymentId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReversesId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    // Undo selects which of the two row shapes in CK_BankMatch applies.
                    b.Property<bool>("Undo")
                        .HasColumnType("INTEGER");

                    b.HasKey("Sequence");

                    // A match can be undone at most once. Every non-undo row has a NULL
                    // ReversesId, which the unique index does not compare.
                    b.HasIndex("ReversesId")
                        .IsUnique();

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("EntryId", "CompanyId");

                    b.HasIndex("JournalId", "CompanyId");

                    b.HasIndex("PaymentId", "CompanyId");

                    b.HasIndex("ReversesId", "CompanyId");

                    b.ToTable("BankMatches", t =>
                        {
                            // A normal row (Undo=0) needs a positive amount and a journal, must
                            // not reverse anything, and needs PaymentId whenever CreatedPayment is
                            // 1. An undo row (Undo=1) must have amount 0, no journal, no payment,
                            // CreatedPayment 0 and a ReversesId. Example: Undo=0 with
                            // CreatedPayment=1 and PaymentId NULL fails. Undo=1 with AmountCents
                            // 500 fails.
                            t.HasCheckConstraint("CK_BankMatch", "typeof(AmountCents)='integer' AND Date>'0001-01-01' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Undo=0 AND AmountCents>0 AND JournalId IS NOT NULL AND ReversesId IS NULL AND (CreatedPayment=0 OR PaymentId IS NOT NULL)) OR (Undo=1 AND AmountCents=0 AND JournalId IS NULL AND PaymentId IS NULL AND CreatedPayment=0 AND ReversesId IS NOT NULL))");
                        });
                });

            // Customer and supplier master data with address and contact fields, versioned for
            // optimistic concurrency.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("City")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Contact")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Country")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasMaxLength(254)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("PostalCode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("Role")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Street")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    // Version is a concurrency token, so EF Core adds the originally read Version
                    // to the WHERE clause of each UPDATE or DELETE. If another writer changed it
                    // meanwhile, no row matches and SaveChanges throws
                    // DbUpdateConcurrencyException. Callers must bump Version themselves, because
                    // nothing here generates it.
                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Partner numbers are unique per company, like account numbers.
                    b.HasIndex("CompanyId", "Number")
                        .IsUnique();

                    b.ToTable("BusinessPartners", t =>
                        {
                            // Role must be 1 or 2. Number may contain only uppercase letters,
                            // digits, dot, underscore and hyphen; the trailing '-' in the bracket
                            // is literal. Example: 'K-100' passes, while 'k100' or 'K 100' fails.
                            t.HasCheckConstraint("CK_Partner_Identity", "Role IN (1,2) AND Version BETWEEN 1 AND 2147483647 AND IsActive IN (0,1) AND length(Number) BETWEEN 1 AND 20 AND Number NOT GLOB '*[^A-Z0-9._-]*'");
                            // Only Name must contain visible text. The other profile fields may be
                            // empty strings but cannot exceed their lengths, which mirror the
                            // HasMaxLength values above.
                            t.HasCheckConstraint("CK_Partner_Profile", "length(trim(Name)) BETWEEN 1 AND 240 AND length(Contact)<=200 AND length(Street)<=240 AND length(PostalCode)<=20 AND length(City)<=120 AND length(Country)<=100 AND length(Email)<=254 AND length(Phone)<=60");
                        });
                });

            // The accounts as they were recorded by one chart import, a copy of number, name and
            // type per imported account.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ChartImportAccountRow", b =>
                {
                    b.Property<Guid>("ChartImportId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    // The composite key allows each account to appear once per import.
                    b.HasKey("ChartImportId", "AccountId");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("ChartImportId", "CompanyId");

                    // Within one import an account number appears once.
                    b.HasIndex("ChartImportId", "Number")
                        .IsUnique();

                    b.ToTable("ChartImportAccounts", t =>
                        {
                            // These rules repeat those on Accounts, so the copied values obey the
                            // same bounds as the live account rows.
                            t.HasCheckConstraint("CK_ChartImportAccount", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240 AND Type BETWEEN 0 AND 4");
                        });
                });

            // Header row for a chart-of-accounts import, with its source description, usage note,
            // hash and account count.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ChartImportRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("AccountCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Edition")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    // The declared length of 64 is backed by the CHECK rule, which requires
                    // exactly 64 uppercase hex characters.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("UsageNote")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId");

                    b.ToTable("ChartImports", t =>
                        {
                            // AccountCount must be 1 to 10000, so an empty chart cannot be
                            // recorded. Name, Edition, Source, UsageNote and Actor must each
                            // contain visible text within their bounds.
                            t.HasCheckConstraint("CK_ChartImport", "AccountCount BETWEEN 1 AND 10000 AND length(trim(Name)) BETWEEN 1 AND 240 AND length(trim(Edition)) BETWEEN 1 AND 100 AND length(trim(Source)) BETWEEN 1 AND 1000 AND length(trim(UsageNote)) BETWEEN 1 AND 1000 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // The root of the model. Every other table carries a CompanyId that points back here,
            // directly or through composite keys.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.CompanyRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Companies", t =>
                        {
                            // A company name must contain visible text and be at most 240
                            // characters after trimming.
                            t.HasCheckConstraint("CK_Company_Name", "length(trim(Name)) BETWEEN 1 AND 240");
                        });
                });

            // State changes of one export, appended with an increasing Version per export.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DatevExportEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExportId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    // Version counts events of one export. The unique (ExportId, Version) index
                    // below stops two rows claiming the same step.
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Sequence");

                    b.HasIndex("ExportId", "CompanyId");

                    // A second writer inserting the same next Version for an export fails here
                    // instead of recording a duplicate state change.
                    b.HasIndex("ExportId", "Version")
                        .IsUnique();

                    b.ToTable("DatevExportEvents", t =>
                        {
                            // Status must be one of the three listed strings, compared
                            // case-sensitively. Path must be 1 to 32767 characters and Version
                            // positive.
                            t.HasCheckConstraint("CK_DatevEvent", "Version>0 AND Status IN ('WriteStarted','Written','WriteFailed') AND length(Path) BETWEEN 1 AND 32767 AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // Stored export artifacts: the content blob, its hash, a JSON manifest and that
            // manifest's hash.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DatevExportRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // Id is a separate Guid, not the key. Export events reference it through the
                    // (Id, CompanyId) alternate key.
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("ManifestHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ManifestJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Sequence");

                    b.HasIndex("CompanyId");

                    b.ToTable("DatevExports", t =>
                        {
                            // json_valid plus length>2 rejects malformed JSON and also the
                            // two-character documents '{}' and '[]'. Both Sha256 and ManifestHash
                            // must be 64 uppercase hex characters, and Content must be non-empty.
                            t.HasCheckConstraint("CK_DatevExport", "json_valid(ManifestJson) AND length(ManifestJson)>2 AND length(Content)>0 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(ManifestHash)=64 AND ManifestHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // Append-only history of a document: its import and each assignment or unassignment to
            // a journal entry.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("JournalEntryId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Sequence");

                    // The filter limits the uniqueness to 'Imported' rows, so a document has at
                    // most one import event but may collect any number of Assigned and Unassigned
                    // rows.
                    b.HasIndex("DocumentId")
                        .IsUnique()
                        .HasFilter("EventType = 'Imported'");

                    b.HasIndex("CompanyId", "Sequence");

                    b.HasIndex("DocumentId", "CompanyId");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    // This index lets one document's history against one journal entry be read in
                    // Sequence order.
                    b.HasIndex("DocumentId", "JournalEntryId", "Sequence");

                    b.ToTable("DocumentEvents", t =>
                        {
                            // An Imported event must have no journal entry. Assigned and
                            // Unassigned events must have one. Any other EventType fails the rule.
                            t.HasCheckConstraint("CK_DocumentEvent_Metadata", "length(trim(Actor)) BETWEEN 1 AND 200 AND ((EventType = 'Imported' AND JournalEntryId IS NULL) OR (EventType IN ('Assigned','Unassigned') AND JournalEntryId IS NOT NULL))");
                        });
                });

            // Stored document files with their size, media type and content hash. A document may
            // point at a previous document of the same company.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("ByteCount")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.Property<string>("MediaType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // PreviousDocumentId is optional. When set, the composite foreign key below
                    // requires a document of the same company, and CK_Document_Previous forbids it
                    // being the row's own Id.
                    b.Property<Guid?>("PreviousDocumentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The same content hash can be stored only once per company, so uploading
                    // identical bytes twice for one company fails on insert.
                    b.HasIndex("CompanyId", "Sha256")
                        .IsUnique();

                    b.HasIndex("PreviousDocumentId", "CompanyId");

                    b.ToTable("Documents", t =>
                        {
                            // typeof(Content)='blob' matters because SQLite's length() counts
                            // characters for text but bytes for blobs. With the type fixed,
                            // length(Content)=ByteCount compares bytes. ByteCount runs from 1 to
                            // 20971520, that is 20 MiB.
                            t.HasCheckConstraint("CK_Document_Content", "typeof(Content) = 'blob' AND ByteCount BETWEEN 1 AND 20971520 AND length(Content) = ByteCount");
                            // Only the five listed media types are accepted, compared exactly, so
                            // 'application/PDF' fails. The hash must be 64 uppercase hex
                            // characters.
                            t.HasCheckConstraint("CK_Document_Metadata", "length(trim(FileName)) BETWEEN 1 AND 240 AND length(Sha256) = 64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND MediaType IN ('application/pdf','application/xml','image/png','image/jpeg','image/tiff')");
                            // This rule blocks only a direct self-reference. It does not look at
                            // longer chains of PreviousDocumentId.
                            t.HasCheckConstraint("CK_Document_Previous", "PreviousDocumentId IS NULL OR PreviousDocumentId <> Id");
                        });
                });

            // Rendered PDF files for dunning records, one per record.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningPdfRow", b =>
                {
                    // DocumentId is both the key and the foreign key onto DunningRecords (Id,
                    // CompanyId), so each dunning record can have at most one stored PDF.
                    b.Property<Guid>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ByteCount")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // The CHECK rule accepts only RendererVersion 1.
                    b.Property<int>("RendererVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceSha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("DocumentId");

                    // Sequence is unique per company and must be at least 1 according to the rule
                    // below.
                    b.HasIndex("CompanyId", "Sequence")
                        .IsUnique();

                    b.HasIndex("DocumentId", "CompanyId");

                    b.ToTable("DunningPdfs", t =>
                        {
                            // ByteCount must equal the blob's byte length and lie between 100 and
                            // 5242880 bytes, that is 5 MiB. Both Sha256 and SourceSha256 must be
                            // 64 characters, but only Sha256 is also checked for uppercase hex.
                            t.HasCheckConstraint("CK_DunningPdf", "Sequence>=1 AND RendererVersion=1 AND typeof(Content)='blob' AND ByteCount=length(Content) AND ByteCount BETWEEN 100 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(SourceSha256)=64 AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // A single counter row per company, keyed by CompanyId.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningPdfStateRow", b =>
                {
                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Count")
                        .HasColumnType("INTEGER");

                    b.HasKey("CompanyId");

                    b.ToTable("DunningPdfStates", t =>
                        {
                            // Count may be 0 or more.
                            t.HasCheckConstraint("CK_DunningPdfState", "Count>=0");
                        });
                });

            // A hash-linked, sequenced log of dunning actions. A row may refer to an invoice, a
            // partner and another dunning record.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningRecordRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("InvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("PartnerId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("PreviousHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // RelatedId is a self-reference through (RelatedId, CompanyId), so a
                    // referenced record must belong to the same company.
                    b.Property<Guid?>("RelatedId")
                        .HasColumnType("TEXT");

                    b.Property<long>("RemainingCents")
                        .HasColumnType("INTEGER");

                    // Sequence is unique per company and starts at 1.
                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Among kinds 4, 6 and 7, a given target record can be referenced only once.
                    // Kind 5 rows are outside the filter and may share a target.
                    b.HasIndex("RelatedId")
                        .IsUnique()
                        .HasFilter("Kind IN (4,6,7)");

                    b.HasIndex("CompanyId", "Sequence")
                        .IsUnique();

                    b.HasIndex("InvoiceId", "CompanyId");

                    b.HasIndex("PartnerId", "CompanyId");

                    b.HasIndex("RelatedId", "CompanyId");

                    b.ToTable("DunningRecords", t =>
                        {
                            // Kind 3 is the only kind with a balance: it needs RemainingCents>0
                            // plus an invoice and a partner, and every other kind must have 0.
                            // Kinds 4 to 7 must name a RelatedId, and kinds 1 to 3 must not.
                            // Example: Kind 3 with RemainingCents 0 fails. Kind 5 with RelatedId
                            // NULL fails. Payload must be a blob of 1 to 5242880 bytes.
                            t.HasCheckConstraint("CK_DunningRecord", "Sequence>=1 AND Kind BETWEEN 1 AND 7 AND typeof(RemainingCents)='integer' AND ((Kind=3 AND RemainingCents>0 AND InvoiceId IS NOT NULL AND PartnerId IS NOT NULL) OR (Kind<>3 AND RemainingCents=0)) AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind IN (4,5,6,7) AND RelatedId IS NOT NULL) OR (Kind IN (1,2,3) AND RelatedId IS NULL))");
                        });
                });

            // A single counter row per company for the dunning records.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningStateRow", b =>
                {
                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Count")
                        .HasColumnType("INTEGER");

                    b.HasKey("CompanyId");

                    b.ToTable("DunningStates", t =>
                        {
                            // The upper bound equals the int maximum, 2147483647, which the
                            // INTEGER column could otherwise exceed through raw SQL.
                            t.HasCheckConstraint("CK_DunningState", "Count>=0 AND Count<=2147483647");
                        });
                });

            // Receipt rows for electronic invoices, one per stored document.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.EInvoiceReceiptRow", b =>
                {
                    b.Property<Guid>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ReceivedUtc")
                        .HasColumnType("TEXT");

                    // Version is a concurrency token: an UPDATE only succeeds when the row still
                    // has the Version that was read. The CHECK rule caps it at 100000.
                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("DocumentId");

                    b.ToTable("EInvoiceReceipts", t =>
                        {
                            // Actor must contain 1 to 200 visible characters after trimming.
                            t.HasCheckConstraint("CK_EInvoiceReceipt", "Version BETWEEN 1 AND 100000 AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // Successive validation results for a received e-invoice, one row per validation
            // version.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.EInvoiceValidationRow", b =>
                {
                    b.Property<Guid>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    // The composite key numbers validations per document, so a version is used
                    // once per document.
                    b.HasKey("DocumentId", "Version");

                    b.HasIndex("DocumentId", "CompanyId");

                    b.ToTable("EInvoiceValidations", t =>
                        {
                            // Status is a code from 1 to 4. Payload is a blob of 1 to 67108864
                            // bytes, that is 64 MiB, and the hash must be 64 uppercase hex
                            // characters.
                            t.HasCheckConstraint("CK_EInvoiceValidation", "Version BETWEEN 1 AND 100000 AND Status BETWEEN 1 AND 4 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 67108864 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // The coded amounts belonging to one ElsterRecordRow, one row per position.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterAmountRow", b =>
                {
                    b.Property<Guid>("RecordId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<long>("ValueCents")
                        .HasColumnType("INTEGER");

                    // WholeEuros marks an amount that must have no cent part, as enforced by the
                    // modulo test in the CHECK rule.
                    b.Property<bool>("WholeEuros")
                        .HasColumnType("INTEGER");

                    // The key allows positions 0 to 70 under one record, so at most 71 amounts per
                    // record.
                    b.HasKey("RecordId", "Position");

                    // Each two-character code appears at most once per record.
                    b.HasIndex("RecordId", "Code")
                        .IsUnique();

                    b.HasIndex("RecordId", "CompanyId");

                    b.ToTable("ElsterAmounts", t =>
                        {
                            // When WholeEuros is 1, ValueCents must be divisible by 100. Example:
                            // 12300 passes and 12345 fails. When WholeEuros is 0, any integer is
                            // accepted, including negatives.
                            t.HasCheckConstraint("CK_ElsterAmount", "Position BETWEEN 0 AND 70 AND length(Code)=2 AND typeof(ValueCents)='integer' AND WholeEuros IN (0,1) AND (WholeEuros=0 OR ValueCents%100=0)");
                        });
                });

            // Sequenced, hash-linked records of three kinds, each versioned per subject.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterRecordRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // Kind is stored as text and must be exactly 'Profil', 'Vorbereitung' or
                    // 'Selbsttest', compared case-sensitively.
                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("PreviousHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ProfileRecordId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SubjectId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("VatRecordId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Sequence")
                        .IsUnique();

                    b.HasIndex("ProfileRecordId", "CompanyId");

                    b.HasIndex("VatRecordId", "CompanyId");

                    // Within a company, each (Kind, SubjectId) pair carries a given Version only
                    // once, so two writers storing the same next version for a subject collide on
                    // insert.
                    b.HasIndex("CompanyId", "Kind", "SubjectId", "Version")
                        .IsUnique();

                    b.ToTable("ElsterRecords", t =>
                        {
                            // A 'Vorbereitung' row needs both a VatRecordId and a ProfileRecordId.
                            // A 'Profil' row must have neither. A 'Selbsttest' row must have no
                            // VatRecordId but may have a ProfileRecordId. Payload is a blob of 1
                            // to 10485760 bytes. PreviousHash is empty or 64 characters, the same
                            // rule as the other hash-linked tables.
                            t.HasCheckConstraint("CK_ElsterRecord", "Sequence>=1 AND Version>=1 AND Kind IN ('Profil','Vorbereitung','Selbsttest') AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 10485760 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Kind='Vorbereitung' AND VatRecordId IS NOT NULL AND ProfileRecordId IS NOT NULL) OR (Kind='Profil' AND VatRecordId IS NULL AND ProfileRecordId IS NULL) OR (Kind='Selbsttest' AND VatRecordId IS NULL))");
                        });
                });

            // A single counter row per company for the records above.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterStateRow", b =>
                {
                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Count")
                        .HasColumnType("INTEGER");

                    b.HasKey("CompanyId");

                    b.ToTable("ElsterStates", t =>
                        {
                            // Count is limited to the non-negative int range.
                            t.HasCheckConstraint("CK_ElsterState", "Count BETWEEN 0 AND 2147483647");
                        });
                });

            // Fiscal years of a company. Accounting periods attach to them through (Id,
            // CompanyId).
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.FiscalYearRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("EndsOn")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsClosed")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("StartsOn")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A company cannot have two fiscal years starting on the same day.
                    b.HasIndex("CompanyId", "StartsOn")
                        .IsUnique();

                    b.ToTable("FiscalYears", t =>
                        {
                            t.HasCheckConstraint("CK_FiscalYear_Closed", "IsClosed IN (0, 1)");
                            // This rule mirrors CK_Period_Range: the default date '0001-01-01' is
                            // rejected as a start, and an end on the start day is allowed.
                            t.HasCheckConstraint("CK_FiscalYear_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                        });
                });

            // An append-only event log per invoice. The action code decides which of the optional
            // references must be present.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Action")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("AmountCents")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("CashAccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CreditInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("EffectiveDate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("InvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("JournalEntryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ReversesEventId names another event of the same company through the (Id,
                    // CompanyId) alternate key, not the Sequence key.
                    b.Property<Guid?>("ReversesEventId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("TaxReviewed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Sequence");

                    // An event can be reversed at most once. NULLs do not collide in this unique
                    // index.
                    b.HasIndex("ReversesEventId")
                        .IsUnique();

                    b.HasIndex("CashAccountId", "CompanyId");

                    b.HasIndex("CompanyId", "Sequence");

                    b.HasIndex("CreditInvoiceId", "CompanyId");

                    b.HasIndex("InvoiceId", "CompanyId");

                    // Per invoice, each Version is used once. Version 1 is reserved for the action
                    // 1 event by the CHECK rule below.
                    b.HasIndex("InvoiceId", "Version")
                        .IsUnique();

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.HasIndex("ReversesEventId", "CompanyId");

                    b.ToTable("InvoiceEvents", t =>
                        {
                            // Action 1 is the only one at Version 1, with everything empty. Action
                            // 2 needs an amount, a journal and a cash account. Action 3 needs an
                            // amount, a journal and TaxReviewed=1. Action 4 needs an amount and a
                            // CreditInvoiceId that is not the invoice itself. Action 5 needs
                            // ReversesEventId and amount 0. Action 6 has amount 0 and no
                            // references. Example: action 2 with CashAccountId NULL matches no
                            // branch and fails. Any action outside 1 to 6 fails.
                            t.HasCheckConstraint("CK_InvoiceEvent", "Version>=1 AND EffectiveDate>'0001-01-01' AND typeof(AmountCents)='integer' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action=1 AND Version=1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=2 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NOT NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=3 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=1) OR (Action=4 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NOT NULL AND CreditInvoiceId<>InvoiceId AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=5 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NOT NULL AND TaxReviewed=0) OR (Action=6 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0))");
                        });
                });

            // The lines of an invoice, keyed by invoice and position.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceLineRow", b =>
                {
                    b.Property<Guid>("InvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Category")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("NetCents")
                        .HasColumnType("INTEGER");

                    // The rate is in basis points, hundredths of a percent, so the allowed 0 to
                    // 10000 covers 0 to 100 percent.
                    b.Property<int>("RateBasisPoints")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TaxCents")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TaxNote")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Positions 0 to 499 allow at most 500 lines, which matches Invoices'
                    // LineCount range of 1 to 500.
                    b.HasKey("InvoiceId", "Position");

                    b.HasIndex("InvoiceId", "CompanyId");

                    b.ToTable("InvoiceLines", t =>
                        {
                            // NetCents must be positive and TaxCents non-negative. Categories 3
                            // and 4 force rate 0 and tax 0, and any line with rate 0 must have tax
                            // 0. Example: category 1 with rate 1900 and tax 0 passes, but category
                            // 3 with rate 1900 fails. The rules do not tie TaxCents to NetCents
                            // times the rate.
                            t.HasCheckConstraint("CK_InvoiceLine", "Position BETWEEN 0 AND 499 AND typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND NetCents>0 AND TaxCents>=0 AND Category BETWEEN 1 AND 4 AND RateBasisPoints BETWEEN 0 AND 10000 AND (Category NOT IN (3,4) OR (RateBasisPoints=0 AND TaxCents=0)) AND (RateBasisPoints<>0 OR TaxCents=0) AND length(trim(Description)) BETWEEN 1 AND 500 AND length(trim(TaxNote)) BETWEEN 1 AND 1000");
                        });
                });

            // Invoice headers with totals, dates, partner snapshot and numbering. Each row is one
            // record version of an invoice.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("BookingDate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DocumentId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("DueDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("GrossCents")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("InvoiceDate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JournalEntryId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LineCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Nature")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NetCents")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NumberKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // NumberScope is part of the unique numbering index, so the same NumberKey may
                    // recur under a different scope or Kind.
                    b.Property<Guid>("NumberScope")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OriginalInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PartnerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PartnerSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PersonalAccountId")
                        .HasColumnType("TEXT");

                    // RecordVersion 1 is an original record. Higher versions must name the record
                    // they replace, according to CK_Invoice_Identity.
                    b.Property<int>("RecordVersion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ReplacesInvoiceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReviewNote")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ServiceDescription")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SnapshotHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("TaxCents")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A record can be replaced at most once, so the replacement chain cannot
                    // branch.
                    b.HasIndex("ReplacesInvoiceId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "JournalEntryId");

                    b.HasIndex("DocumentId", "CompanyId");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.HasIndex("OriginalInvoiceId", "CompanyId");

                    b.HasIndex("PartnerId", "CompanyId");

                    b.HasIndex("PersonalAccountId", "CompanyId");

                    b.HasIndex("ReplacesInvoiceId", "CompanyId");

                    // A numbering key is unique per company, Kind, scope and record version. A
                    // replacement reuses the number by taking the next RecordVersion.
                    b.HasIndex("CompanyId", "Kind", "NumberScope", "NumberKey", "RecordVersion")
                        .IsUnique();

                    b.ToTable("Invoices", t =>
                        {
                            // GrossCents must equal NetCents plus TaxCents exactly. Example: net
                            // 10000 with tax 1900 needs gross 11900, and 11901 fails. Since
                            // TaxCents>=0, GrossCents>=NetCents follows from the sum. The totals
                            // are not checked against the sum of InvoiceLines.
                            t.HasCheckConstraint("CK_Invoice_Amounts", "typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND typeof(GrossCents)='integer' AND NetCents>0 AND TaxCents>=0 AND GrossCents>=NetCents AND GrossCents-NetCents=TaxCents AND LineCount BETWEEN 1 AND 500");
                            // The due date may equal the invoice date but not precede it.
                            // BookingDate is only checked against the default date and may differ
                            // from InvoiceDate.
                            t.HasCheckConstraint("CK_Invoice_Dates", "InvoiceDate>'0001-01-01' AND BookingDate>'0001-01-01' AND DueDate>=InvoiceDate");
                            // RecordVersion 1 must have no ReplacesInvoiceId. Above 1 it needs one
                            // that differs from its own Id. Nature 1 must have no
                            // OriginalInvoiceId, while Nature 2 needs one that differs from its
                            // own Id. Example: RecordVersion 2 with ReplacesInvoiceId equal to Id
                            // fails.
                            t.HasCheckConstraint("CK_Invoice_Identity", "Kind IN (1,2) AND Nature IN (1,2) AND length(trim(Number)) BETWEEN 1 AND 100 AND length(NumberKey) BETWEEN 1 AND 100 AND RecordVersion>=1 AND ((RecordVersion=1 AND ReplacesInvoiceId IS NULL) OR (RecordVersion>1 AND ReplacesInvoiceId IS NOT NULL AND ReplacesInvoiceId<>Id)) AND ((Nature=1 AND OriginalInvoiceId IS NULL) OR (Nature=2 AND OriginalInvoiceId IS NOT NULL AND OriginalInvoiceId<>Id))");
                            // PartnerSnapshotJson must be valid JSON of at most 16384 characters.
                            // Its SnapshotHash must be 64 uppercase hex characters.
                            // ServiceDescription, ReviewNote and Actor each need visible text.
                            t.HasCheckConstraint("CK_Invoice_Text", "length(trim(ServiceDescription)) BETWEEN 1 AND 1000 AND length(trim(ReviewNote)) BETWEEN 1 AND 1000 AND json_valid(PartnerSnapshotJson) AND length(PartnerSnapshotJson)<=16384 AND length(SnapshotHash)=64 AND SnapshotHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // Journal entry headers. Their lines live in JournalLines and are reachable through
            // the Lines navigation.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountingPeriodId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("BookingDate")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // IsPosted is stored as INTEGER and limited to 0 or 1 by CK_Entry_Posted.
                    b.Property<bool>("IsPosted")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ReversesEntryId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // An entry can be reversed by at most one other entry.
                    b.HasIndex("ReversesEntryId")
                        .IsUnique();

                    b.HasIndex("AccountingPeriodId", "CompanyId");

                    b.HasIndex("CompanyId", "BookingDate");

                    b.HasIndex("ReversesEntryId", "CompanyId");

                    b.ToTable("JournalEntries", t =>
                        {
                            t.HasCheckConstraint("CK_Entry_Posted", "IsPosted IN (0, 1)");
                            // A reversal cannot point at its own Id. Whether the target is posted
                            // is not checked here.
                            t.HasCheckConstraint("CK_Entry_Reversal", "ReversesEntryId IS NULL OR ReversesEntryId <> Id");
                            // DocumentNumber and Description must each have visible text within
                            // their lengths after trimming.
                            t.HasCheckConstraint("CK_Entry_Text", "length(trim(DocumentNumber)) BETWEEN 1 AND 100 AND length(trim(Description)) BETWEEN 1 AND 500");
                        });
                });

            // Debit or credit lines of a journal entry, keyed by entry and position.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalLineRow", b =>
                {
                    b.Property<Guid>("JournalEntryId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreditCents")
                        .HasColumnType("INTEGER");

                    b.Property<long>("DebitCents")
                        .HasColumnType("INTEGER");

                    // Assets and VatAmounts refer to a line through this (JournalEntryId,
                    // Position) key, so renumbering positions would break those links.
                    b.HasKey("JournalEntryId", "Position");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.ToTable("JournalLines", t =>
                        {
                            // Exactly one side of each line is positive and the other is zero.
                            // Example: debit 5000 with credit 0 passes, while 0/0 or 5000/5000
                            // fails. The rule is checked per line, and nothing in this table
                            // relates the lines of one entry to each other.
                            t.HasCheckConstraint("CK_Line_Cents", "typeof(DebitCents) = 'integer' AND typeof(CreditCents) = 'integer' AND ((DebitCents > 0 AND CreditCents = 0) OR (CreditCents > 0 AND DebitCents = 0))");
                            // Positions start at 0. There is no upper bound and no rule that they
                            // are contiguous.
                            t.HasCheckConstraint("CK_Line_Position", "Position >= 0");
                        });
                });

            // Append-only change history of business partners, with JSON before and after images
            // of each change.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PartnerEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("AfterJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // BeforeJson is the only nullable text here. A 'Created' event must leave it
                    // NULL.
                    b.Property<string>("BeforeJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("PartnerId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Sequence");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("CompanyId", "Sequence");

                    b.HasIndex("PartnerId", "CompanyId");

                    // Per partner, each Version is used once, matching BusinessPartners' own
                    // Version counter.
                    b.HasIndex("PartnerId", "Version")
                        .IsUnique();

                    b.ToTable("PartnerEvents", t =>
                        {
                            // 'Created' must be Version 1 with no before image and no account.
                            // 'Updated' must be above Version 1 with a valid before image and no
                            // account. 'AccountLinked' must be above Version 1 with a valid before
                            // image and an AccountId. AfterJson must be valid JSON in every case.
                            t.HasCheckConstraint("CK_PartnerEvent", "length(trim(Actor)) BETWEEN 1 AND 200 AND json_valid(AfterJson) AND Version>=1 AND ((EventType='Created' AND Version=1 AND BeforeJson IS NULL AND AccountId IS NULL) OR (EventType='Updated' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NULL) OR (EventType='AccountLinked' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NOT NULL))");
                        });
                });

            // Links a business partner to its personal ledger account.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PersonalAccountRow", b =>
                {
                    b.Property<Guid>("PartnerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // PartnerId is the primary key, so a partner has at most one personal account.
                    b.HasKey("PartnerId");

                    // The unique AccountId index means an account belongs to at most one partner.
                    // Together with the key, the link is one-to-one.
                    b.HasIndex("AccountId")
                        .IsUnique();

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("PartnerId", "CompanyId");

                    // No schema and no CHECK rules are declared for this table, so its rules come
                    // only from its keys and foreign keys.
                    b.ToTable("PersonalAccounts", (string)null);
                });

            // The accounts referenced by a tax revision, one row per revision and account.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.TaxAccountReferenceRow", b =>
                {
                    b.Property<Guid>("TaxRevisionId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // The composite key lets an account appear once per revision.
                    b.HasKey("TaxRevisionId", "AccountId");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("TaxRevisionId", "CompanyId");

                    b.ToTable("TaxAccountReferences", (string)null);
                });

            // Versioned tax configuration revisions held as JSON text.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.TaxRevisionRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ReferenceCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Each Version number is used once per company.
                    b.HasIndex("CompanyId", "Version")
                        .IsUnique();

                    b.ToTable("TaxRevisions", t =>
                        {
                            // Payload is text rather than a blob here, so length() counts
                            // characters: up to 5242880 characters of valid JSON. ReferenceCount
                            // ranges from 0 to 20000.
                            t.HasCheckConstraint("CK_TaxRevision", "ReferenceCount BETWEEN 0 AND 20000 AND Version BETWEEN 1 AND 2147483647 AND json_valid(Payload) AND length(Payload)<=5242880 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // The tax amounts of one VatRecordRow, each traced back to a journal line.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatAmountRow", b =>
                {
                    b.Property<Guid>("RecordId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<long>("AmountCents")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("JournalId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PaymentJournalId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SourcePosition")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("TaxDate")
                        .HasColumnType("TEXT");

                    // Amounts are ordered by Position within one record.
                    b.HasKey("RecordId", "Position");

                    b.HasIndex("JournalId", "CompanyId");

                    // JournalId together with SourcePosition is the key of a JournalLines row.
                    // This index supports the foreign key onto that line.
                    b.HasIndex("JournalId", "SourcePosition");

                    b.HasIndex("PaymentJournalId", "CompanyId");

                    b.HasIndex("RecordId", "CompanyId");

                    b.ToTable("VatAmounts", t =>
                        {
                            // AmountCents may be negative but never zero. TaxDate must fall within
                            // the fixed date window written into this rule, so rows dated outside
                            // it are rejected. Code has two or three characters.
                            t.HasCheckConstraint("CK_VatAmount", "Position>=0 AND typeof(AmountCents)='integer' AND AmountCents<>0 AND TaxDate BETWEEN '2026-01-01' AND '2027-12-31' AND length(Code) BETWEEN 2 AND 3");
                        });
                });

            // Sequenced, hash-linked tax records of three kinds, each tied to a tax revision and
            // versioned per subject.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatRecordRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("PayableCents")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Payload")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("PreviousHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SubjectId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TaxRevisionId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Sequence")
                        .IsUnique();

                    b.HasIndex("TaxRevisionId", "CompanyId");

                    // As on ElsterRecords, each (Kind, SubjectId) pair holds a given Version only
                    // once per company.
                    b.HasIndex("CompanyId", "Kind", "SubjectId", "Version")
                        .IsUnique();

                    b.ToTable("VatRecords", t =>
                        {
                            // Kind is 1, 2 or 3. Payload is a blob of 1 to 52428800 bytes, that is
                            // 50 MiB. PayableCents must be stored as an integer but may be any
                            // sign.
                            t.HasCheckConstraint("CK_VatRecord", "Kind IN (1,2,3) AND Sequence>=1 AND Version>=1 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 52428800 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND (PreviousHash='' OR length(PreviousHash)=64) AND typeof(PayableCents)='integer' AND length(trim(Actor)) BETWEEN 1 AND 200");
                        });
                });

            // A single counter row per company for the tax records.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatStateRow", b =>
                {
                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Count")
                        .HasColumnType("INTEGER");

                    b.HasKey("CompanyId");

                    b.ToTable("VatStates", t =>
                        {
                            // The bounds restrict Count to the non-negative int range.
                            t.HasCheckConstraint("CK_VatState", "Count>=0 AND Count<=2147483647");
                        });
                });

            // The relationship section starts here. Each block reopens an entity declared above
            // and adds its foreign keys. A dependent declared with HasOne(...).WithMany() has no
            // navigation on the principal side unless a name is given.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    // A plain single-column foreign key to Companies. Restrict makes deleting a
                    // company fail while any account still refers to it.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    // The period's FiscalYearId is matched together with its CompanyId against the
                    // fiscal year's (Id, CompanyId). A period can therefore not hang under another
                    // company's year. HasPrincipalKey makes (Id, CompanyId) an alternate key,
                    // which becomes a unique constraint the SQL foreign key can target.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.FiscalYearRow", null)
                        .WithMany()
                        .HasForeignKey("FiscalYearId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AssetEventRow", b =>
                {
                    // The asset link uses the company-scoped pair, so an event of company A cannot
                    // point at an asset of company B.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AssetRow", null)
                        .WithMany()
                        .HasForeignKey("AssetId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // This link is optional. In SQL a composite foreign key with any NULL column
                    // is not checked, so events without a contra account pass.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("ContraAccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional journal link, scoped to the same company. The CHECK rule on
                    // AssetEvents decides when it must be present.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The self-reference compares three columns, so a reversing event must target
                    // an event with the same AssetId and CompanyId. This needs the (Id, AssetId,
                    // CompanyId) alternate key on AssetEvents.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AssetEventRow", null)
                        .WithMany()
                        .HasForeignKey("ReversesId", "AssetId", "CompanyId")
                        .HasPrincipalKey("Id", "AssetId", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AssetRow", b =>
                {
                    // Required company link, with deletes restricted.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The acquisition journal entry must exist in the asset's own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("AcquisitionJournalId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // This key has no CompanyId and targets JournalLines' primary key directly.
                    // The company scoping comes from the neighbouring journal-entry key, which
                    // uses the same AcquisitionJournalId.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalLineRow", null)
                        .WithMany()
                        .HasForeignKey("AcquisitionJournalId", "SourcePosition")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The asset account must be an account of the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AssetAccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional supporting document, which must belong to the same company when
                    // set.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The expense account is required and, like the asset account, must belong to
                    // the asset's company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("ExpenseAccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AuditEventRow", b =>
                {
                    // Each audit event points at a journal entry of its own company. Restrict
                    // keeps the entry from being deleted while its audit row exists.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankEntryRow", b =>
                {
                    // A bank entry's ledger account must belong to its company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The import must belong to the same company. The entry's own (ImportId,
                    // Position) index then orders it within that import.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BankImportRow", null)
                        .WithMany()
                        .HasForeignKey("ImportId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankImportRow", b =>
                {
                    // An import is tied to a ledger account of its company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BankMatchRow", b =>
                {
                    // Every match names the ledger account it concerns, within the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every match, including undo rows, must point at an existing bank entry of
                    // the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BankEntryRow", null)
                        .WithMany()
                        .HasForeignKey("EntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional journal link. CK_BankMatch requires it on normal rows and forbids
                    // it on undo rows.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // PaymentId targets an invoice event's Guid Id, through the (Id, CompanyId)
                    // alternate key, not its Sequence key.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceEventRow", null)
                        .WithMany()
                        .HasForeignKey("PaymentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // An undo row references the match it undoes by Guid within the same company.
                    // The unique ReversesId index stops a second undo of the same match.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BankMatchRow", null)
                        .WithMany()
                        .HasForeignKey("ReversesId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ChartImportAccountRow", b =>
                {
                    // Each recorded import account must point at a live account of the same
                    // company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The import header must be of the same company as its accounts.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.ChartImportRow", null)
                        .WithMany()
                        .HasForeignKey("ChartImportId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ChartImportRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DatevExportEventRow", b =>
                {
                    // An export event must belong to an export of its own company, matched through
                    // the export's Guid Id.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DatevExportRow", null)
                        .WithMany()
                        .HasForeignKey("ExportId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DatevExportRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentEventRow", b =>
                {
                    // Every document event refers to a document of its own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional journal entry link, required or forbidden depending on EventType by
                    // CK_DocumentEvent_Metadata.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The self-reference keeps predecessor documents inside one company. Restrict
                    // blocks deleting a document that a later one points at.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("PreviousDocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningPdfRow", b =>
                {
                    // The PDF's key doubles as this foreign key, so a PDF exists only for an
                    // existing dunning record of the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DunningRecordRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningPdfStateRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningRecordRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional invoice link. CK_DunningRecord requires it for Kind 3.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("InvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional partner link, also required for Kind 3.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The self-reference lets a record point at another record of the same
                    // company, required for kinds 4 to 7.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DunningRecordRow", null)
                        .WithMany()
                        .HasForeignKey("RelatedId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DunningStateRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.EInvoiceReceiptRow", b =>
                {
                    // A receipt's key is its document's Id, so a document has at most one receipt
                    // and both share one company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.EInvoiceValidationRow", b =>
                {
                    // Validations attach to the receipt through its (DocumentId, CompanyId), which
                    // becomes an alternate key on EInvoiceReceipts.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.EInvoiceReceiptRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("DocumentId", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterAmountRow", b =>
                {
                    // Amounts attach to a record of the same company, and Restrict keeps that
                    // record while amounts exist.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.ElsterRecordRow", null)
                        .WithMany()
                        .HasForeignKey("RecordId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterRecordRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional self-reference to a profile record of the same company. Which kinds
                    // need it is set by CK_ElsterRecord.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.ElsterRecordRow", null)
                        .WithMany()
                        .HasForeignKey("ProfileRecordId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional link to a tax record of the same company, required for
                    // 'Vorbereitung' rows.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.VatRecordRow", null)
                        .WithMany()
                        .HasForeignKey("VatRecordId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.ElsterStateRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.FiscalYearRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceEventRow", b =>
                {
                    // Optional cash account, required only for action 2 by CK_InvoiceEvent.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("CashAccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // A credit invoice referenced by action 4 must be an invoice of the same
                    // company. The CHECK rule also forbids it being the event's own invoice.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("CreditInvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every event belongs to an invoice of its own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("InvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // A reversing event points at another event's Guid Id within the company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceEventRow", null)
                        .WithMany()
                        .HasForeignKey("ReversesEventId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceLineRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("InvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.InvoiceRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Every invoice record is tied to a journal entry of its company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional self-reference, required when Nature is 2.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("OriginalInvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("PersonalAccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional self-reference to the record being replaced, required when
                    // RecordVersion is above 1.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.InvoiceRow", null)
                        .WithMany()
                        .HasForeignKey("ReplacesInvoiceId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The entry's accounting period must belong to the entry's own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", null)
                        .WithMany()
                        .HasForeignKey("AccountingPeriodId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // A reversing entry references the reversed entry within the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("ReversesEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalLineRow", b =>
                {
                    // Each line's account must belong to the line's company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Unlike the other relationships, this one names a collection navigation,
                    // Lines, on JournalEntryRow, so EF Core can load an entry's lines with it.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany("Lines")
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PartnerEventRow", b =>
                {
                    // Optional account link, required only for 'AccountLinked' events.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PersonalAccountRow", b =>
                {
                    // The linked account must belong to the partner's company. Combined with the
                    // unique AccountId index, it cannot be shared between partners.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // The partner is matched by (Id, CompanyId), so a company cannot link another
                    // company's partner.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.TaxAccountReferenceRow", b =>
                {
                    // Referenced accounts must exist in the revision's company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Each reference belongs to a revision of the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.TaxRevisionRow", null)
                        .WithMany()
                        .HasForeignKey("TaxRevisionId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.TaxRevisionRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatAmountRow", b =>
                {
                    // The source journal entry must belong to the amount's company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Like the asset link above, this targets JournalLines' primary key without
                    // CompanyId. It relies on the neighbouring journal-entry key for company
                    // scoping.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalLineRow", null)
                        .WithMany()
                        .HasForeignKey("JournalId", "SourcePosition")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // Optional payment journal entry of the same company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("PaymentJournalId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Each amount belongs to a tax record of its own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.VatRecordRow", null)
                        .WithMany()
                        .HasForeignKey("RecordId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatRecordRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);

                    // A tax record must name a tax revision of its own company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.TaxRevisionRow", null)
                        .WithMany()
                        .HasForeignKey("TaxRevisionId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.VatStateRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    // Declares Lines as the navigation backed by the JournalLines relationship
                    // above. Loading an entry through it yields that entry's line rows.
                    b.Navigation("Lines");
                });
#pragma warning restore 612, 618
        }
    }
}
