/*
 * Adds business partners to the ledger's SQLite schema: a partner table, an append-only history of
 * partner versions, and a one-to-one link from a partner to an account. Up creates the three
 * tables, then their indexes, then a set of triggers, in that order, because each trigger is
 * declared on one of these tables. The triggers and check constraints make the history check
 * itself: a partner starts active at version one, and each update raises its version by exactly
 * one. Each history row must match the partner's current version and repeat its predecessor's
 * after-image as its before-image. Down removes all of it, and BuildTargetModel records the whole
 * EF model as it stands after this migration.
 */
namespace RenmeVik.Infrastructure.Persistence.Migrations;
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The DbContext attribute binds this migration to LedgerDbContext. EF records the Migration
/// attribute's id in its history table and orders migrations by that id, so the id must stay
/// unchanged once this migration has been applied anywhere.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022122150_LocalPartners")]
public class LocalPartners : Migration
{
    /// <summary>
    /// Creates BusinessPartners first, because PartnerEvents and PersonalAccounts declare foreign
    /// keys to its (Id, CompanyId) pair. Indexes come after all three tables, and
    /// InstallPartnerGuards runs last because each trigger needs the table it is declared on.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guids are stored as TEXT and bools as INTEGER, the SQLite provider's mappings. Every
        // profile column is NOT NULL, so a partner with no phone or street stores a zero-length
        // value rather than NULL, and only the profile check constraint limits its length.
        migrationBuilder.CreateTable(
            name: "BusinessPartners",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Number = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                Role = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                Contact = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Street = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                PostalCode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                City = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                Country = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                Email = table.Column<string>(type: "TEXT", maxLength: 254, nullable: false),
                Phone = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            }, constraints: table => {
                // Id alone is the primary key. The pair below adds a second key over the same row
                // so other tables can point at a partner and its company together.
                table.PrimaryKey("PK_BusinessPartners", x => x.Id);
                // (Id, CompanyId) is unique as a pair. This is what the composite foreign keys in
                // PartnerEvents and PersonalAccounts reference, so a history row or link must
                // carry the same CompanyId as the partner it names. A row that pairs a partner
                // with another company's id has no matching key and fails.
                table.UniqueConstraint("AK_BusinessPartners_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // Number must be 1 to 20 characters, and the NOT GLOB pattern rejects any
                // character outside uppercase A–Z, digits, dot, underscore and hyphen. GLOB is
                // case-sensitive, so "K-100" passes and "k-100" fails. Role is limited to 1 or 2,
                // IsActive to 0 or 1, and Version to the positive int range, whose top is
                // int.MaxValue.
                table.CheckConstraint("CK_Partner_Identity", "Role IN (1,2) AND Version BETWEEN 1 AND 2147483647 AND IsActive IN (0,1) AND length(Number) BETWEEN 1 AND 20 AND Number NOT GLOB '*[^A-Z0-9._-]*'");
                // Name is measured after trim, so a name made only of spaces fails. The other
                // fields are only capped, matching the column maxLength values, because SQLite
                // does not enforce maxLength on TEXT by itself.
                table.CheckConstraint("CK_Partner_Profile", "length(trim(Name)) BETWEEN 1 AND 240 AND length(Contact)<=200 AND length(Street)<=240 AND length(PostalCode)<=20 AND length(City)<=120 AND length(Country)<=100 AND length(Email)<=254 AND length(Phone)<=60");
                // Restrict means a company that still has partners cannot be deleted. The delete
                // fails instead of cascading.
                table.ForeignKey("FK_BusinessPartners_Companies_CompanyId", x => x.CompanyId, "Companies", "Id", onDelete: ReferentialAction.Restrict);
            });
        // Sequence is a SQLite AUTOINCREMENT key, so its values keep increasing and are not reused
        // after deletes. That gives a global insertion order across all partners. BeforeJson and
        // AccountId are the only nullable columns, and the check constraint ties their nullness to
        // EventType.
        migrationBuilder.CreateTable(
            name: "PartnerEvents",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                PartnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false),
                EventType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                BeforeJson = table.Column<string>(type: "TEXT", nullable: true),
                AfterJson = table.Column<string>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: true)
            }, constraints: table => {
                // Sequence is the key, not (PartnerId, Version). Version order per partner is kept
                // separately by the unique index IX_PartnerEvents_PartnerId_Version.
                table.PrimaryKey("PK_PartnerEvents", x => x.Sequence);
                // Each row must be one of three shapes. 'Created' has Version 1, no BeforeJson and
                // no AccountId. 'Updated' has Version above 1, a JSON BeforeJson and no AccountId.
                // 'AccountLinked' has Version above 1, a JSON BeforeJson and an AccountId.
                // AfterJson must always be valid JSON, and Actor must hold 1 to 200 characters
                // after trim. A row of any other EventType fails.
                table.CheckConstraint("CK_PartnerEvent", "length(trim(Actor)) BETWEEN 1 AND 200 AND json_valid(AfterJson) AND Version>=1 AND ((EventType='Created' AND Version=1 AND BeforeJson IS NULL AND AccountId IS NULL) OR (EventType='Updated' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NULL) OR (EventType='AccountLinked' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NOT NULL))");
                // A composite foreign key is not checked when one of its columns is NULL. So
                // 'Created' and 'Updated' rows, whose AccountId is NULL by the check above, pass
                // it. An 'AccountLinked' row must name an account of the same company.
                table.ForeignKey("FK_PartnerEvents_Accounts_AccountId_CompanyId", x => new { x.AccountId, x.CompanyId }, "Accounts", new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
                // The event must name a partner of its own company, through the alternate key (Id,
                // CompanyId).
                table.ForeignKey("FK_PartnerEvents_BusinessPartners_PartnerId_CompanyId", x => new { x.PartnerId, x.CompanyId }, "BusinessPartners", new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
            });
        // PartnerId is the whole primary key, so a partner has at most one linked account. The
        // unique index on AccountId below limits an account to at most one partner, which makes
        // the link one-to-one.
        migrationBuilder.CreateTable(
            name: "PersonalAccounts",
            columns: table => new
            {
                PartnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false)
            }, constraints: table => {
                // A second link for the same partner fails on this key, and the NoUPDATE trigger
                // stops it being changed in place.
                table.PrimaryKey("PK_PersonalAccounts", x => x.PartnerId);
                // The account must belong to the same company as the link row, and the partner key
                // below holds the partner to that company too. Both sides therefore share one
                // CompanyId.
                table.ForeignKey("FK_PersonalAccounts_Accounts_AccountId_CompanyId", x => new { x.AccountId, x.CompanyId }, "Accounts", new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
                // Restrict keeps a linked partner from being removed, although Partner_NoDelete
                // already aborts every partner delete.
                table.ForeignKey("FK_PersonalAccounts_BusinessPartners_PartnerId_CompanyId", x => new { x.PartnerId, x.CompanyId }, "BusinessPartners", new[] { "Id", "CompanyId" }, onDelete: ReferentialAction.Restrict);
            });
        // A partner number is unique inside its company. The same number may appear once in each
        // company.
        migrationBuilder.CreateIndex("IX_BusinessPartners_CompanyId_Number", "BusinessPartners", ["CompanyId","Number"], unique:true);
        // This index and the other non-unique ones cover the column pairs of the composite foreign
        // keys, so lookups by those pairs, including the checks Restrict makes on the principal
        // side, can use an index.
        migrationBuilder.CreateIndex("IX_PartnerEvents_AccountId_CompanyId", "PartnerEvents", ["AccountId","CompanyId"]);
        // Lets one company's partner history be read in insertion order without a table scan.
        migrationBuilder.CreateIndex("IX_PartnerEvents_CompanyId_Sequence", "PartnerEvents", ["CompanyId","Sequence"]);
        migrationBuilder.CreateIndex("IX_PartnerEvents_PartnerId_CompanyId", "PartnerEvents", ["PartnerId","CompanyId"]);
        // Two history rows for the same partner and version fail here. Together with the trigger's
        // predecessor check, this keeps each partner's history a gapless chain 1, 2, 3, and so on.
        migrationBuilder.CreateIndex("IX_PartnerEvents_PartnerId_Version", "PartnerEvents", ["PartnerId","Version"], unique:true);
        // One account can be linked to at most one partner. An account already linked fails on a
        // second insert with another PartnerId.
        migrationBuilder.CreateIndex("IX_PersonalAccounts_AccountId", "PersonalAccounts", "AccountId", unique:true);
        migrationBuilder.CreateIndex("IX_PersonalAccounts_AccountId_CompanyId", "PersonalAccounts", ["AccountId","CompanyId"]);
        migrationBuilder.CreateIndex("IX_PersonalAccounts_PartnerId_CompanyId", "PersonalAccounts", ["PartnerId","CompanyId"]);
        // The triggers are created only after all tables and indexes exist, since each is declared
        // on one of them and some read the others.
        InstallPartnerGuards(migrationBuilder);
    }
    /// <summary>
    /// Drops the Accounts trigger explicitly, because Accounts outlives this migration. Triggers on
    /// the three dropped tables are removed by SQLite together with their tables. PartnerEvents and
    /// PersonalAccounts go before BusinessPartners because both hold foreign keys to it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets Down run even where the trigger is already gone.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS Account_PersonalIdentity;");
        migrationBuilder.DropTable(name:"PartnerEvents");
        migrationBuilder.DropTable(name:"PersonalAccounts");
        migrationBuilder.DropTable(name:"BusinessPartners");
    }
    /// <summary>
    /// Describes the whole EF model after this migration, including tables created elsewhere such
    /// as Accounts and JournalEntries. EF compares this snapshot against the current model when it
    /// scaffolds the next migration. It issues no SQL, so changing it alters only what EF thinks
    /// the schema is.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Records which EF Core version produced the snapshot, as the tooling writes it.
        modelBuilder.HasAnnotation("ProductVersion", "10.0.13");
                // Entities are named by string rather than by CLR type, so the snapshot does not
                // depend on the row classes as they later change. Each entity's properties, keys,
                // indexes and checks come first, and its relationships are added in a second pass
                // further down.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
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
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");
                    b.HasKey("Id");
                    b.HasIndex("CompanyId", "Number")
                        .IsUnique();
                    b.ToTable("Accounts", t =>
                        {
                            // SQLite stores bools as integers, so this check keeps IsActive to the
                            // two values EF reads back as false and true.
                            t.HasCheckConstraint("CK_Account_Active", "IsActive IN (0, 1)");
                            // Number and Name are measured after trim, so whitespace-only values
                            // are rejected. Unlike the partner number, an account number here has
                            // no character-set rule.
                            t.HasCheckConstraint("CK_Account_Text", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240");
                            // Account types are limited to the integers 0 through 4.
                            // PersonalAccount_Validate accepts only types 0 and 1 for links.
                            t.HasCheckConstraint("CK_Account_Type", "Type BETWEEN 0 AND 4");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateOnly>("EndsOn")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("FiscalYearId")
                        .HasColumnType("TEXT");
                    b.Property<bool>("IsClosed")
                        .HasColumnType("INTEGER");
                    b.Property<System.DateOnly>("StartsOn")
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    b.HasIndex("CompanyId", "StartsOn")
                        .IsUnique();
                    b.HasIndex("FiscalYearId", "CompanyId");
                    // Periods hang off a fiscal year through the composite key (FiscalYearId,
                    // CompanyId), configured in the relationship pass below. A period therefore
                    // cannot sit under another company's year.
                    b.ToTable("AccountingPeriods", t =>
                        {
                            t.HasCheckConstraint("CK_Period_Closed", "IsClosed IN (0, 1)");
                            // DateOnly is stored as TEXT, so these are text comparisons of ISO
                            // dates, which sort the same as the dates. The first part rejects the
                            // minimum date, and the second allows a one-day period where EndsOn
                            // equals StartsOn.
                            t.HasCheckConstraint("CK_Period_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AuditEventRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<string>("ActorId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<string>("Details")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("JournalEntryId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    // JournalEntryId is unique, so each journal entry can have at most one audit
                    // event.
                    b.HasIndex("JournalEntryId")
                        .IsUnique();
                    b.HasIndex("CompanyId", "TimestampUtc");
                    b.HasIndex("JournalEntryId", "CompanyId");
                    b.ToTable("AuditEvents", t =>
                        {
                            // Only the two listed event types are accepted, Details must contain
                            // something other than whitespace, and ActorId must be 1 to 200
                            // characters after trim.
                            t.HasCheckConstraint("CK_Audit_Text", "length(trim(ActorId)) BETWEEN 1 AND 200 AND EventType IN ('JournalEntryPosted', 'JournalEntryReversed') AND length(trim(Details)) > 0");
                        });
                });
                // Mirrors the BusinessPartners table built in Up. The snapshot lists only the
                // unique Number index, while Up also adds the (Id, CompanyId) alternate key, which
                // EF infers from the composite HasPrincipalKey calls below.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<string>("City")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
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
                    // As a concurrency token, the Version EF originally read is put into the WHERE
                    // clause of EF's UPDATE. A stale write then matches no row and EF reports a
                    // concurrency conflict. The Partner_Identity trigger adds that the new Version
                    // must be exactly the old one plus one.
                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");
                    b.HasKey("Id");
                    b.HasIndex("CompanyId", "Number")
                        .IsUnique();
                    b.ToTable("BusinessPartners", t =>
                        {
                            // Must stay identical to the SQL in Up. Otherwise the next scaffolded
                            // migration would drop and re-add the constraint.
                            t.HasCheckConstraint("CK_Partner_Identity", "Role IN (1,2) AND Version BETWEEN 1 AND 2147483647 AND IsActive IN (0,1) AND length(Number) BETWEEN 1 AND 20 AND Number NOT GLOB '*[^A-Z0-9._-]*'");
                            t.HasCheckConstraint("CK_Partner_Profile", "length(trim(Name)) BETWEEN 1 AND 240 AND length(Contact)<=200 AND length(Street)<=240 AND length(PostalCode)<=20 AND length(City)<=120 AND length(Country)<=100 AND length(Email)<=254 AND length(Phone)<=60");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.CompanyRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    b.ToTable("Companies", t =>
                        {
                            t.HasCheckConstraint("CK_Company_Name", "length(trim(Name)) BETWEEN 1 AND 240");
                        });
                });
                // Sequence is generated on add and acts as the global insertion order of document
                // events, as Sequence does for partner events.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");
                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("DocumentId")
                        .HasColumnType("TEXT");
                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid?>("JournalEntryId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");
                    b.HasKey("Sequence");
                    // The filter makes the uniqueness apply only to 'Imported' rows. A document
                    // can be imported once but assigned and unassigned any number of times.
                    b.HasIndex("DocumentId")
                        .IsUnique()
                        .HasFilter("EventType = 'Imported'");
                    b.HasIndex("CompanyId", "Sequence");
                    b.HasIndex("DocumentId", "CompanyId");
                    b.HasIndex("JournalEntryId", "CompanyId");
                    b.HasIndex("DocumentId", "JournalEntryId", "Sequence");
                    b.ToTable("DocumentEvents", t =>
                        {
                            // An 'Imported' event has no journal entry. 'Assigned' and
                            // 'Unassigned' events must name one. Any other EventType fails.
                            t.HasCheckConstraint("CK_DocumentEvent_Metadata", "length(trim(Actor)) BETWEEN 1 AND 200 AND ((EventType = 'Imported' AND JournalEntryId IS NULL) OR (EventType IN ('Assigned','Unassigned') AND JournalEntryId IS NOT NULL))");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<int>("ByteCount")
                        .HasColumnType("INTEGER");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");
                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");
                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");
                    b.Property<string>("MediaType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid?>("PreviousDocumentId")
                        .HasColumnType("TEXT");
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    b.HasIndex("CompanyId", "Sha256")
                        .IsUnique();
                    b.HasIndex("PreviousDocumentId", "CompanyId");
                    b.ToTable("Documents", t =>
                        {
                            // Content must really be a blob, not text, and ByteCount must be
                            // between 1 and the stated cap and equal to the stored length. A row
                            // whose ByteCount disagrees with its content fails even if both are in
                            // range.
                            t.HasCheckConstraint("CK_Document_Content", "typeof(Content) = 'blob' AND ByteCount BETWEEN 1 AND 20971520 AND length(Content) = ByteCount");
                            // Sha256 must be exactly 64 characters, and the case-sensitive GLOB
                            // allows only digits and uppercase A–F, so a lowercase hex digest is
                            // rejected. MediaType is limited to the five listed types.
                            t.HasCheckConstraint("CK_Document_Metadata", "length(trim(FileName)) BETWEEN 1 AND 240 AND length(Sha256) = 64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND MediaType IN ('application/pdf','application/xml','image/png','image/jpeg','image/tiff')");
                            // A document cannot name itself as its predecessor. Longer cycles
                            // through other documents are not covered by this check.
                            t.HasCheckConstraint("CK_Document_Previous", "PreviousDocumentId IS NULL OR PreviousDocumentId <> Id");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.FiscalYearRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateOnly>("EndsOn")
                        .HasColumnType("TEXT");
                    b.Property<bool>("IsClosed")
                        .HasColumnType("INTEGER");
                    b.Property<System.DateOnly>("StartsOn")
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    b.HasIndex("CompanyId", "StartsOn")
                        .IsUnique();
                    b.ToTable("FiscalYears", t =>
                        {
                            t.HasCheckConstraint("CK_FiscalYear_Closed", "IsClosed IN (0, 1)");
                            t.HasCheckConstraint("CK_FiscalYear_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("AccountingPeriodId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateOnly>("BookingDate")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");
                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");
                    b.Property<bool>("IsPosted")
                        .HasColumnType("INTEGER");
                    b.Property<System.Guid?>("ReversesEntryId")
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    // Unique over a nullable column. SQLite allows many NULLs, so any number of
                    // entries reverse nothing, but an entry can be reversed at most once.
                    b.HasIndex("ReversesEntryId")
                        .IsUnique();
                    b.HasIndex("AccountingPeriodId", "CompanyId");
                    b.HasIndex("CompanyId", "BookingDate");
                    b.HasIndex("ReversesEntryId", "CompanyId");
                    b.ToTable("JournalEntries", t =>
                        {
                            t.HasCheckConstraint("CK_Entry_Posted", "IsPosted IN (0, 1)");
                            // An entry cannot reverse itself. Whether the reversed entry belongs
                            // to the same company is enforced by the composite foreign key further
                            // down.
                            t.HasCheckConstraint("CK_Entry_Reversal", "ReversesEntryId IS NULL OR ReversesEntryId <> Id");
                            t.HasCheckConstraint("CK_Entry_Text", "length(trim(DocumentNumber)) BETWEEN 1 AND 100 AND length(trim(Description)) BETWEEN 1 AND 500");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalLineRow", b =>
                {
                    b.Property<System.Guid>("JournalEntryId")
                        .HasColumnType("TEXT");
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");
                    b.Property<System.Guid>("AccountId")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<long>("CreditCents")
                        .HasColumnType("INTEGER");
                    b.Property<long>("DebitCents")
                        .HasColumnType("INTEGER");
                    // Lines are keyed by entry and position, so positions are unique within an
                    // entry and need not be contiguous.
                    b.HasKey("JournalEntryId", "Position");
                    b.HasIndex("AccountId", "CompanyId");
                    b.HasIndex("JournalEntryId", "CompanyId");
                    b.ToTable("JournalLines", t =>
                        {
                            // typeof rejects reals and text, and each line must have exactly one
                            // positive side with the other side zero. For example, debit 1500 with
                            // credit 0 passes, while 0 with 0 or 1500 with 200 fails. Negative
                            // amounts are never accepted.
                            t.HasCheckConstraint("CK_Line_Cents", "typeof(DebitCents) = 'integer' AND typeof(CreditCents) = 'integer' AND ((DebitCents > 0 AND CreditCents = 0) OR (CreditCents > 0 AND DebitCents = 0))");
                            t.HasCheckConstraint("CK_Line_Position", "Position >= 0");
                        });
                });
                // Mirrors the PartnerEvents table from Up. The AUTOINCREMENT annotation and the
                // trigger-enforced rules live only in the migration SQL, not in this model.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PartnerEventRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");
                    b.Property<System.Guid?>("AccountId")
                        .HasColumnType("TEXT");
                    b.Property<string>("Actor")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");
                    b.Property<string>("AfterJson")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<string>("BeforeJson")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("PartnerId")
                        .HasColumnType("TEXT");
                    b.Property<System.DateTime>("TimestampUtc")
                        .HasColumnType("TEXT");
                    b.Property<int>("Version")
                        .HasColumnType("INTEGER");
                    b.HasKey("Sequence");
                    b.HasIndex("AccountId", "CompanyId");
                    b.HasIndex("CompanyId", "Sequence");
                    b.HasIndex("PartnerId", "CompanyId");
                    // One event per partner version. This is the index that turns the trigger's
                    // predecessor lookup into a single-row seek.
                    b.HasIndex("PartnerId", "Version")
                        .IsUnique();
                    b.ToTable("PartnerEvents", t =>
                        {
                            // Copied verbatim from Up so the snapshot and the database agree on
                            // the constraint text.
                            t.HasCheckConstraint("CK_PartnerEvent", "length(trim(Actor)) BETWEEN 1 AND 200 AND json_valid(AfterJson) AND Version>=1 AND ((EventType='Created' AND Version=1 AND BeforeJson IS NULL AND AccountId IS NULL) OR (EventType='Updated' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NULL) OR (EventType='AccountLinked' AND Version>1 AND json_valid(BeforeJson) AND AccountId IS NOT NULL))");
                        });
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PersonalAccountRow", b =>
                {
                    b.Property<System.Guid>("PartnerId")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("AccountId")
                        .HasColumnType("TEXT");
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");
                    // PartnerId alone is the key, so EF treats a partner as having at most one
                    // personal account.
                    b.HasKey("PartnerId");
                    b.HasIndex("AccountId")
                        .IsUnique();
                    b.HasIndex("AccountId", "CompanyId");
                    b.HasIndex("PartnerId", "CompanyId");
                    // Passing null means the table has no extra table options such as check
                    // constraints. The rules for this table are in the triggers instead.
                    b.ToTable("PersonalAccounts", (string)null);
                });
                // This second pass adds relationships. Every one uses Restrict, so deleting a
                // principal that still has dependents fails instead of cascading.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                // HasPrincipalKey on (Id, CompanyId) makes EF treat that pair as an alternate key
                // of FiscalYearRow. That pair is what lets the foreign key also bind the company.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.FiscalYearRow", null)
                        .WithMany()
                        .HasForeignKey("FiscalYearId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AuditEventRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.DocumentEventRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("DocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    // No IsRequired, so JournalEntryId may be NULL. 'Imported' events rely on
                    // this, and the database skips the foreign key check for them.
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
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    // An optional self-reference: a document may point to an earlier document of
                    // the same company, and the composite key keeps the chain within that company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.DocumentRow", null)
                        .WithMany()
                        .HasForeignKey("PreviousDocumentId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.FiscalYearRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", null)
                        .WithMany()
                        .HasForeignKey("AccountingPeriodId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    // Ties a reversal to an entry of the same company. Being optional, ordinary
                    // entries leave it NULL.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany()
                        .HasForeignKey("ReversesEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalLineRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    // The only relationship with a navigation. JournalEntryRow exposes its lines
                    // through "Lines", which is registered as a navigation at the end.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany("Lines")
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PartnerEventRow", b =>
                {
                    // Optional because only 'AccountLinked' events carry an account.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict);
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.PersonalAccountRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.AccountRow", null)
                        .WithMany()
                        .HasForeignKey("AccountId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                    // Both foreign keys of a link share CompanyId, so the partner and the account
                    // must belong to one company.
                    b.HasOne("RenmeVik.Infrastructure.Persistence.BusinessPartnerRow", null)
                        .WithMany()
                        .HasForeignKey("PartnerId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
                // Declares "Lines" as the navigation on the principal side of the JournalLineRow
                // relationship configured above.
                modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.Navigation("Lines");
                });
    }

    /// <summary>
    /// Adds triggers that turn rules the check constraints cannot express into aborts. Each abort
    /// carries a 'ledger:' message telling which rule failed. They fire on every writer of the
    /// database, not only on EF.
    /// </summary>
    private static void InstallPartnerGuards(MigrationBuilder migration)
    {
        // Creates four triggers, PersonalAccounts_NoUPDATE, PersonalAccounts_NoDELETE,
        // PartnerEvents_NoUPDATE and PartnerEvents_NoDELETE. After these, both tables only accept
        // inserts, and a link or history row, once written, cannot be changed or removed.
        foreach (var table in new[] { "PersonalAccounts", "PartnerEvents" })
            foreach (var operation in new[] { "UPDATE", "DELETE" })
                migration.Sql($"CREATE TRIGGER {table}_No{operation} BEFORE {operation} ON {table} BEGIN SELECT RAISE(ABORT,'ledger:immutable-partner-link-or-history'); END;");
        // Partners can never be deleted. Deactivating them means setting IsActive to 0 through an
        // update. Each update must keep Id, CompanyId, Number and Role, and set Version to the old
        // value plus one; for example, from 4 it must become 5. Once Version reaches int.MaxValue,
        // no update can meet both this rule and the check constraint. Inserts must start at
        // version 1 and be active. A link is accepted only if the partner and the account are
        // active and in one company, with Role 1 paired to Type 0 and Role 2 paired to Type 1. A
        // linked account keeps its Id, CompanyId, Number and Type. A history row must match the
        // partner's current Version. For a version above 1, the previous version's row must exist
        // and its AfterJson must equal this row's BeforeJson, where IS NOT also treats a NULL
        // BeforeJson as a mismatch. For 'AccountLinked', the link row must already exist. So
        // writers update or insert the partner first, insert any link next, and add the event
        // last.
        migration.Sql("""
CREATE TRIGGER Partner_NoDelete BEFORE DELETE ON BusinessPartners
BEGIN SELECT RAISE(ABORT,'ledger:partner-deactivate-instead'); END;
CREATE TRIGGER Partner_Identity BEFORE UPDATE ON BusinessPartners
WHEN NEW.Id<>OLD.Id OR NEW.CompanyId<>OLD.CompanyId OR NEW.Number<>OLD.Number
    OR NEW.Role<>OLD.Role OR NEW.Version<>OLD.Version+1
BEGIN SELECT RAISE(ABORT,'ledger:partner-identity-or-version'); END;
CREATE TRIGGER Partner_InitialVersion BEFORE INSERT ON BusinessPartners
WHEN NEW.Version<>1 OR NEW.IsActive<>1
BEGIN SELECT RAISE(ABORT,'ledger:partner-starts-active-at-version-one'); END;
CREATE TRIGGER PersonalAccount_Validate BEFORE INSERT ON PersonalAccounts
WHEN NOT EXISTS (SELECT 1 FROM BusinessPartners p JOIN Accounts a
    ON a.Id=NEW.AccountId AND a.CompanyId=p.CompanyId
    WHERE p.Id=NEW.PartnerId AND p.CompanyId=NEW.CompanyId AND p.IsActive=1 AND a.IsActive=1
    AND ((p.Role=1 AND a.Type=0) OR (p.Role=2 AND a.Type=1)))
BEGIN SELECT RAISE(ABORT,'ledger:personal-account-role-company-or-state'); END;
CREATE TRIGGER Account_PersonalIdentity BEFORE UPDATE ON Accounts
WHEN EXISTS (SELECT 1 FROM PersonalAccounts WHERE AccountId=OLD.Id)
    AND (NEW.Id<>OLD.Id OR NEW.CompanyId<>OLD.CompanyId OR NEW.Number<>OLD.Number OR NEW.Type<>OLD.Type)
BEGIN SELECT RAISE(ABORT,'ledger:personal-account-identity'); END;
CREATE TRIGGER PartnerEvent_Validate BEFORE INSERT ON PartnerEvents
BEGIN
    SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM BusinessPartners
        WHERE Id=NEW.PartnerId AND CompanyId=NEW.CompanyId AND Version=NEW.Version)
        THEN RAISE(ABORT,'ledger:partner-history-version') END;
    SELECT CASE WHEN NEW.Version>1 AND (NOT EXISTS (SELECT 1 FROM PartnerEvents
        WHERE PartnerId=NEW.PartnerId AND Version=NEW.Version-1)
        OR NEW.BeforeJson IS NOT (SELECT AfterJson FROM PartnerEvents
        WHERE PartnerId=NEW.PartnerId AND Version=NEW.Version-1))
        THEN RAISE(ABORT,'ledger:partner-history-predecessor') END;
    SELECT CASE WHEN NEW.EventType='AccountLinked' AND NOT EXISTS (SELECT 1 FROM PersonalAccounts
        WHERE PartnerId=NEW.PartnerId AND CompanyId=NEW.CompanyId AND AccountId=NEW.AccountId)
        THEN RAISE(ABORT,'ledger:partner-history-account') END;
END;
""");
    }
}
