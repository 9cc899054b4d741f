/*
 * Creates the SQLite schema for a per-company double-entry ledger: companies, accounts, fiscal
 * years, accounting periods, journal entries with their lines, and one audit event per entry. Up
 * builds the tables with check constraints, composite foreign keys and indexes, then calls
 * InstallGuards to add triggers that freeze posted data and validate an entry at the moment it is
 * posted. Most child tables reference their parent through the pair (Id, CompanyId), so a row can
 * only point at a parent in the same company. The triggers expect a fixed order of writes: insert
 * a staged entry, then its lines and its audit event, then update IsPosted from 0 to 1. Down drops
 * the tables child-first, and BuildTargetModel records the same model for EF Core to compare
 * against when a later migration is generated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RenmeVik.Infrastructure.Persistence;
using System;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LedgerDbContext))]
    [Migration("20261022100000_InitialLocalLedger")]
    public partial class InitialLocalLedger : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Companies is the root table, and every other table carries a CompanyId that leads
            // back to it, either directly or through a composite key.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                    // SQLite does not enforce declared text lengths, so this check carries the 240
                    // limit, and trimming first rejects blank names: a Name of three spaces trims
                    // to length 0 and fails.
                    table.CheckConstraint("CK_Company_Name", "length(trim(Name)) BETWEEN 1 AND 240");
                });

            // Accounts are scoped to a company, and their Number is unique only within that
            // company through the index created further down.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                    Number = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                    // The alternate key on (Id, CompanyId) exists so JournalLines can reference an
                    // account by both columns, which forces a line and its account to share a
                    // company.
                    table.UniqueConstraint("AK_Accounts_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    // Booleans are stored as INTEGER, and SQLite would accept any integer there,
                    // so the check keeps the column to exactly 0 or 1, which the triggers compare
                    // against.
                    table.CheckConstraint("CK_Account_Active", "IsActive IN (0, 1)");
                    table.CheckConstraint("CK_Account_Text", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240");
                    // Type is limited to the five values 0 through 4; any wider set of Type values
                    // needs this constraint changed in a new migration, or inserts will fail.
                    table.CheckConstraint("CK_Account_Type", "Type BETWEEN 0 AND 4");
                    // Restrict means a company cannot be deleted while any account still
                    // references it, provided SQLite foreign key enforcement is switched on for
                    // the connection.
                    table.ForeignKey(
                        name: "FK_Accounts_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "FiscalYears",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EndsOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartsOn = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalYears", x => x.Id);
                    // This alternate key lets AccountingPeriods reference a fiscal year by (Id,
                    // CompanyId), so a period cannot be attached to another company's year.
                    table.UniqueConstraint("AK_FiscalYears_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    table.CheckConstraint("CK_FiscalYear_Closed", "IsClosed IN (0, 1)");
                    // DateOnly values are stored as yyyy-MM-dd text, which sorts in calendar
                    // order, so plain string comparison works. The lower bound rejects the default
                    // date 0001-01-01, and EndsOn >= StartsOn still allows a one-day year.
                    table.CheckConstraint("CK_FiscalYear_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                    table.ForeignKey(
                        name: "FK_FiscalYears_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Accounting periods sit inside a fiscal year; the period triggers further down keep
            // them within the year's dates and stop them overlapping other periods of the same
            // company.
            migrationBuilder.CreateTable(
                name: "AccountingPeriods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EndsOn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    FiscalYearId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartsOn = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountingPeriods", x => x.Id);
                    table.UniqueConstraint("AK_AccountingPeriods_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    table.CheckConstraint("CK_Period_Closed", "IsClosed IN (0, 1)");
                    table.CheckConstraint("CK_Period_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                    // Because this foreign key uses both FiscalYearId and CompanyId, a period
                    // whose CompanyId differs from its year's CompanyId cannot be stored.
                    table.ForeignKey(
                        name: "FK_AccountingPeriods_FiscalYears_FiscalYearId_CompanyId",
                        columns: x => new { x.FiscalYearId, x.CompanyId },
                        principalTable: "FiscalYears",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // A journal entry starts staged (IsPosted 0) and becomes permanent when posted;
            // ReversesEntryId, when set, names the posted entry that this one cancels.
            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountingPeriodId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BookingDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsPosted = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReversesEntryId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalEntries", x => x.Id);
                    // The (Id, CompanyId) alternate key is the target for lines, audit events and
                    // reversal links, so each of them must belong to the entry's company.
                    table.UniqueConstraint("AK_JournalEntries_Id_CompanyId", x => new { x.Id, x.CompanyId });
                    table.CheckConstraint("CK_Entry_Posted", "IsPosted IN (0, 1)");
                    // An entry may not reverse itself; whether the target is a valid posted
                    // original is only checked by the posting trigger, not at insert time.
                    table.CheckConstraint("CK_Entry_Reversal", "ReversesEntryId IS NULL OR ReversesEntryId <> Id");
                    // Both text fields must contain something other than whitespace, and the
                    // length limits are enforced here because SQLite ignores declared text
                    // lengths.
                    table.CheckConstraint("CK_Entry_Text", "length(trim(DocumentNumber)) BETWEEN 1 AND 100 AND length(trim(Description)) BETWEEN 1 AND 500");
                    table.ForeignKey(
                        name: "FK_JournalEntries_AccountingPeriods_AccountingPeriodId_CompanyId",
                        columns: x => new { x.AccountingPeriodId, x.CompanyId },
                        principalTable: "AccountingPeriods",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                    // This direct company link sits alongside the composite period link, so
                    // CompanyId must name an existing company and also match the period's company.
                    table.ForeignKey(
                        name: "FK_JournalEntries_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The self-reference uses (ReversesEntryId, CompanyId), so a reversal can only
                    // point at an entry of the same company; when ReversesEntryId is NULL, SQLite
                    // skips the composite check entirely.
                    table.ForeignKey(
                        name: "FK_JournalEntries_JournalEntries_ReversesEntryId_CompanyId",
                        columns: x => new { x.ReversesEntryId, x.CompanyId },
                        principalTable: "JournalEntries",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Audit events record who posted or reversed an entry; the triggers allow at most one
            // per entry, and it must exist before the entry is posted.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActorId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    JournalEntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEvents", x => x.Id);
                    // EventType accepts only the two strings the posting trigger looks for;
                    // Details must be non-blank but has no upper length, unlike ActorId, which is
                    // capped at 200.
                    table.CheckConstraint("CK_Audit_Text", "length(trim(ActorId)) BETWEEN 1 AND 200 AND EventType IN ('JournalEntryPosted', 'JournalEntryReversed') AND length(trim(Details)) > 0");
                    table.ForeignKey(
                        name: "FK_AuditEvents_JournalEntries_JournalEntryId_CompanyId",
                        columns: x => new { x.JournalEntryId, x.CompanyId },
                        principalTable: "JournalEntries",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Each line books one amount in whole cents against one account; its key is the pair
            // (entry, position), which reversals also use to match lines.
            migrationBuilder.CreateTable(
                name: "JournalLines",
                columns: table => new
                {
                    JournalEntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreditCents = table.Column<long>(type: "INTEGER", nullable: false),
                    DebitCents = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes Position unique within an entry, so reversal
                    // matching by position finds at most one counterpart line.
                    table.PrimaryKey("PK_JournalLines", x => new { x.JournalEntryId, x.Position });
                    // INTEGER affinity would still store 12.5 as a real or 'abc' as text, so
                    // typeof pins both columns to integers. Exactly one side must be positive:
                    // debit 1500 with credit 0 passes, while 0 and 0, or any negative amount,
                    // fails.
                    table.CheckConstraint("CK_Line_Cents", "typeof(DebitCents) = 'integer' AND typeof(CreditCents) = 'integer' AND ((DebitCents > 0 AND CreditCents = 0) OR (CreditCents > 0 AND DebitCents = 0))");
                    table.CheckConstraint("CK_Line_Position", "Position >= 0");
                    // The (AccountId, CompanyId) key stops a line from booking to another
                    // company's account; the posting trigger also checks that the line's company
                    // matches the entry's.
                    table.ForeignKey(
                        name: "FK_JournalLines_Accounts_AccountId_CompanyId",
                        columns: x => new { x.AccountId, x.CompanyId },
                        principalTable: "Accounts",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_JournalLines_JournalEntries_JournalEntryId_CompanyId",
                        columns: x => new { x.JournalEntryId, x.CompanyId },
                        principalTable: "JournalEntries",
                        principalColumns: new[] { "Id", "CompanyId" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique per company on StartsOn, so no two periods of a company can begin on the same
            // day; the period trigger additionally rejects any overlap.
            migrationBuilder.CreateIndex(
                name: "IX_AccountingPeriods_CompanyId_StartsOn",
                table: "AccountingPeriods",
                columns: new[] { "CompanyId", "StartsOn" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountingPeriods_FiscalYearId_CompanyId",
                table: "AccountingPeriods",
                columns: new[] { "FiscalYearId", "CompanyId" });

            // Account numbers are unique only within a company, so two companies may each have an
            // account with the same Number.
            migrationBuilder.CreateIndex(
                name: "IX_Accounts_CompanyId_Number",
                table: "Accounts",
                columns: new[] { "CompanyId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_CompanyId_TimestampUtc",
                table: "AuditEvents",
                columns: new[] { "CompanyId", "TimestampUtc" });

            // A unique index on JournalEntryId alone allows at most one audit event per entry,
            // which the Audit_NoAppend trigger enforces again before the insert.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_JournalEntryId",
                table: "AuditEvents",
                column: "JournalEntryId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AuditEvents_JournalEntryId_CompanyId",
                table: "AuditEvents",
                columns: new[] { "JournalEntryId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_FiscalYears_CompanyId_StartsOn",
                table: "FiscalYears",
                columns: new[] { "CompanyId", "StartsOn" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_AccountingPeriodId_CompanyId",
                table: "JournalEntries",
                columns: new[] { "AccountingPeriodId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_CompanyId_BookingDate",
                table: "JournalEntries",
                columns: new[] { "CompanyId", "BookingDate" });

            // Unique on ReversesEntryId means an original can be reversed at most once; SQLite
            // treats NULLs as distinct here, so any number of ordinary entries can have it NULL.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_ReversesEntryId",
                table: "JournalEntries",
                column: "ReversesEntryId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_ReversesEntryId_CompanyId",
                table: "JournalEntries",
                columns: new[] { "ReversesEntryId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_AccountId_CompanyId",
                table: "JournalLines",
                columns: new[] { "AccountId", "CompanyId" });

            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_JournalEntryId_CompanyId",
                table: "JournalLines",
                columns: new[] { "JournalEntryId", "CompanyId" });

            // Triggers refer to the tables by name, so they are installed only after every table
            // exists, and within the same migration so they are never missing.
            InstallGuards(migrationBuilder);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped children first so no foreign key points at a table already gone;
            // SQLite drops each table's triggers and indexes along with it.
            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "JournalLines");

            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            migrationBuilder.DropTable(
                name: "AccountingPeriods");

            migrationBuilder.DropTable(
                name: "FiscalYears");

            migrationBuilder.DropTable(
                name: "Companies");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The target model must describe the same schema as Up, including every check
            // constraint name and expression, or EF Core will treat the difference as a change
            // when the next migration is generated.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.13");

            // Keys marked ValueGeneratedOnAdd get a new Guid from EF Core when the entity is added
            // with an empty Id; the database never generates them.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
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

                    // Mirrors the unique (CompanyId, Number) index created in Up.
                    b.HasIndex("CompanyId", "Number")
                        .IsUnique();

                    b.ToTable("Accounts", t =>
                        {
                            t.HasCheckConstraint("CK_Account_Active", "IsActive IN (0, 1)");

                            t.HasCheckConstraint("CK_Account_Text", "length(trim(Number)) BETWEEN 1 AND 20 AND length(trim(Name)) BETWEEN 1 AND 240");

                            t.HasCheckConstraint("CK_Account_Type", "Type BETWEEN 0 AND 4");
                        });
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("EndsOn")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("FiscalYearId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsClosed")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("StartsOn")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Mirrors the unique index that stops two periods of one company from sharing
                    // a start date.
                    b.HasIndex("CompanyId", "StartsOn")
                        .IsUnique();

                    b.HasIndex("FiscalYearId", "CompanyId");

                    b.ToTable("AccountingPeriods", t =>
                        {
                            t.HasCheckConstraint("CK_Period_Closed", "IsClosed IN (0, 1)");

                            t.HasCheckConstraint("CK_Period_Range", "StartsOn > '0001-01-01' AND EndsOn >= StartsOn");
                        });
                });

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

                    // Mirrors the unique index that allows at most one audit event per journal
                    // entry.
                    b.HasIndex("JournalEntryId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "TimestampUtc");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.ToTable("AuditEvents", t =>
                        {
                            t.HasCheckConstraint("CK_Audit_Text", "length(trim(ActorId)) BETWEEN 1 AND 200 AND EventType IN ('JournalEntryPosted', 'JournalEntryReversed') AND length(trim(Details)) > 0");
                        });
                });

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
                            t.HasCheckConstraint("CK_Company_Name", "length(trim(Name)) BETWEEN 1 AND 240");
                        });
                });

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

                    b.Property<bool>("IsPosted")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ReversesEntryId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Mirrors the unique index that lets an original entry be reversed at most
                    // once.
                    b.HasIndex("ReversesEntryId")
                        .IsUnique();

                    b.HasIndex("AccountingPeriodId", "CompanyId");

                    b.HasIndex("CompanyId", "BookingDate");

                    b.HasIndex("ReversesEntryId", "CompanyId");

                    b.ToTable("JournalEntries", t =>
                        {
                            t.HasCheckConstraint("CK_Entry_Posted", "IsPosted IN (0, 1)");

                            t.HasCheckConstraint("CK_Entry_Reversal", "ReversesEntryId IS NULL OR ReversesEntryId <> Id");

                            t.HasCheckConstraint("CK_Entry_Text", "length(trim(DocumentNumber)) BETWEEN 1 AND 100 AND length(trim(Description)) BETWEEN 1 AND 500");
                        });
                });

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

                    // The key is composite, so no Id property exists on lines and Position must be
                    // set explicitly by the caller.
                    b.HasKey("JournalEntryId", "Position");

                    b.HasIndex("AccountId", "CompanyId");

                    b.HasIndex("JournalEntryId", "CompanyId");

                    b.ToTable("JournalLines", t =>
                        {
                            t.HasCheckConstraint("CK_Line_Cents", "typeof(DebitCents) = 'integer' AND typeof(CreditCents) = 'integer' AND ((DebitCents > 0 AND CreditCents = 0) OR (CreditCents > 0 AND DebitCents = 0))");

                            t.HasCheckConstraint("CK_Line_Position", "Position >= 0");
                        });
                });

            // Relationships are declared in a second pass over the same entity types; only the
            // composite ones name a principal key, which maps to the alternate keys created in Up.
            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountRow", b =>
                {
                    b.HasOne("RenmeVik.Infrastructure.Persistence.CompanyRow", null)
                        .WithMany()
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.AccountingPeriodRow", b =>
                {
                    // HasPrincipalKey with both columns tells EF Core to target the (Id,
                    // CompanyId) alternate key rather than the primary key.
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

                    // This reversal link is not marked required because ReversesEntryId is
                    // nullable; an entry without it is an ordinary posting.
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

                    // This is the only relationship with a navigation: an entry exposes its lines
                    // through Lines, keyed by (JournalEntryId, CompanyId).
                    b.HasOne("RenmeVik.Infrastructure.Persistence.JournalEntryRow", null)
                        .WithMany("Lines")
                        .HasForeignKey("JournalEntryId", "CompanyId")
                        .HasPrincipalKey("Id", "CompanyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("RenmeVik.Infrastructure.Persistence.JournalEntryRow", b =>
                {
                    b.Navigation("Lines");
                });
#pragma warning restore 612, 618
        }

        /// <summary>
        /// Installs the SQLite triggers that turn the tables into an append-only ledger. Each
        /// trigger aborts the offending statement with RAISE(ABORT) and a message starting
        /// "ledger:". The statement is then rolled back while the surrounding transaction stays
        /// open. Running with suppressTransaction false keeps trigger creation inside the
        /// migration's transaction, so a failure leaves no tables without their triggers.
        /// </summary>
        static void InstallGuards(MigrationBuilder migrationBuilder)
        {
            // Entries are inserted staged, and can also not reuse a posted entry's Id. Once
            // posted, an entry can be neither updated nor deleted. While staged, only IsPosted may
            // change, and IS NOT compares the nullable ReversesEntryId. Lines and audit events are
            // never updated or deleted and cannot be added to a posted entry, so they must be
            // written before posting. Posting checks, in order: open period and year holding
            // BookingDate, at least two lines, debits equal credits, active same-company accounts,
            // a matching audit event, a valid original, and an exact mirror. For example, original
            // debit A 5000 and credit B 5000 must become credit A 5000 and debit B 5000 at the
            // same positions.
            migrationBuilder.Sql(@"CREATE TRIGGER Entry_InsertStaged BEFORE INSERT ON JournalEntries
WHEN NEW.IsPosted <> 0 OR EXISTS (SELECT 1 FROM JournalEntries WHERE Id = NEW.Id AND IsPosted = 1)
BEGIN SELECT RAISE(ABORT, 'ledger:entry-must-be-staged'); END;

CREATE TRIGGER Entry_Immutable BEFORE UPDATE ON JournalEntries
WHEN OLD.IsPosted = 1 OR NEW.Id <> OLD.Id OR NEW.CompanyId <> OLD.CompanyId
  OR NEW.AccountingPeriodId <> OLD.AccountingPeriodId OR NEW.BookingDate <> OLD.BookingDate
  OR NEW.DocumentNumber <> OLD.DocumentNumber OR NEW.Description <> OLD.Description
  OR NEW.ReversesEntryId IS NOT OLD.ReversesEntryId
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-entry'); END;

CREATE TRIGGER Entry_NoDelete BEFORE DELETE ON JournalEntries WHEN OLD.IsPosted = 1
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-entry'); END;

CREATE TRIGGER Line_NoAppend BEFORE INSERT ON JournalLines
WHEN EXISTS (SELECT 1 FROM JournalEntries WHERE Id = NEW.JournalEntryId AND IsPosted = 1)
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-lines'); END;
CREATE TRIGGER Line_NoUpdate BEFORE UPDATE ON JournalLines
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-lines'); END;
CREATE TRIGGER Line_NoDelete BEFORE DELETE ON JournalLines
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-lines'); END;

CREATE TRIGGER Audit_NoAppend BEFORE INSERT ON AuditEvents
WHEN EXISTS (SELECT 1 FROM JournalEntries WHERE Id = NEW.JournalEntryId AND IsPosted = 1)
  OR EXISTS (SELECT 1 FROM AuditEvents WHERE Id = NEW.Id OR JournalEntryId = NEW.JournalEntryId)
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-audit'); END;
CREATE TRIGGER Audit_NoUpdate BEFORE UPDATE ON AuditEvents
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-audit'); END;
CREATE TRIGGER Audit_NoDelete BEFORE DELETE ON AuditEvents
BEGIN SELECT RAISE(ABORT, 'ledger:immutable-audit'); END;

CREATE TRIGGER Entry_ValidatePosting BEFORE UPDATE OF IsPosted ON JournalEntries
WHEN OLD.IsPosted = 0 AND NEW.IsPosted = 1
BEGIN
  SELECT CASE WHEN NOT EXISTS (
    SELECT 1 FROM AccountingPeriods p JOIN FiscalYears y
      ON y.Id = p.FiscalYearId AND y.CompanyId = p.CompanyId
    WHERE p.Id = NEW.AccountingPeriodId AND p.CompanyId = NEW.CompanyId
      AND p.IsClosed = 0 AND y.IsClosed = 0
      AND NEW.BookingDate BETWEEN p.StartsOn AND p.EndsOn
      AND NEW.BookingDate BETWEEN y.StartsOn AND y.EndsOn
  ) THEN RAISE(ABORT, 'ledger:closed-period') END;
  SELECT CASE WHEN (SELECT count(*) FROM JournalLines WHERE JournalEntryId = NEW.Id) < 2
    THEN RAISE(ABORT, 'ledger:missing-lines') END;
  SELECT CASE WHEN (SELECT sum(DebitCents) <> sum(CreditCents) FROM JournalLines WHERE JournalEntryId = NEW.Id)
    THEN RAISE(ABORT, 'ledger:unbalanced-entry') END;
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM JournalLines l LEFT JOIN Accounts a ON a.Id = l.AccountId AND a.CompanyId = l.CompanyId
    WHERE l.JournalEntryId = NEW.Id AND (l.CompanyId <> NEW.CompanyId OR a.Id IS NULL OR a.IsActive <> 1)
  ) THEN RAISE(ABORT, 'ledger:invalid-account') END;
  SELECT CASE WHEN NOT EXISTS (
    SELECT 1 FROM AuditEvents WHERE JournalEntryId = NEW.Id AND CompanyId = NEW.CompanyId
      AND EventType = CASE WHEN NEW.ReversesEntryId IS NULL THEN 'JournalEntryPosted' ELSE 'JournalEntryReversed' END
  ) THEN RAISE(ABORT, 'ledger:missing-audit') END;
  SELECT CASE WHEN NEW.ReversesEntryId IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM JournalEntries o WHERE o.Id = NEW.ReversesEntryId AND o.CompanyId = NEW.CompanyId
      AND o.IsPosted = 1 AND o.ReversesEntryId IS NULL
  ) THEN RAISE(ABORT, 'ledger:invalid-reversal') END;
  SELECT CASE WHEN NEW.ReversesEntryId IS NOT NULL AND (
    (SELECT count(*) FROM JournalLines WHERE JournalEntryId = NEW.Id) <>
    (SELECT count(*) FROM JournalLines WHERE JournalEntryId = NEW.ReversesEntryId)
    OR EXISTS (
      SELECT 1 FROM JournalLines l LEFT JOIN JournalLines o
        ON o.JournalEntryId = NEW.ReversesEntryId AND o.Position = l.Position
      WHERE l.JournalEntryId = NEW.Id AND (o.Position IS NULL OR l.AccountId <> o.AccountId
        OR l.DebitCents <> o.CreditCents OR l.CreditCents <> o.DebitCents)
    )
  ) THEN RAISE(ABORT, 'ledger:inexact-reversal') END;
END;", suppressTransaction: false);

            // The same validation is needed on both INSERT and UPDATE, and a SQLite trigger covers
            // one operation, so the loop emits two copies of each trigger, such as
            // FiscalYear_Validate_INSERT and FiscalYear_Validate_UPDATE.
            foreach (var op in new[] { "INSERT", "UPDATE" })
            {
                // Overlap tests use inclusive bounds: a year ending 2025-12-31 and another
                // starting 2025-12-31 share a day and are rejected. A year cannot change company
                // or shrink past its periods. A period must lie within its own year and must not
                // overlap any other period of the company, with p.Id <> NEW.Id excluding its own
                // row on update. The postings check joins against the stored period row, so a
                // period with posted entries may not change company, year or dates, although
                // IsClosed may still change.
                migrationBuilder.Sql($@"CREATE TRIGGER FiscalYear_Validate_{op} BEFORE {op} ON FiscalYears
BEGIN
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM FiscalYears y WHERE y.Id <> NEW.Id AND y.CompanyId = NEW.CompanyId
      AND y.StartsOn <= NEW.EndsOn AND y.EndsOn >= NEW.StartsOn
  ) THEN RAISE(ABORT, 'ledger:overlapping-years') END;
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM AccountingPeriods p WHERE p.FiscalYearId = NEW.Id
      AND (p.CompanyId <> NEW.CompanyId OR p.StartsOn < NEW.StartsOn OR p.EndsOn > NEW.EndsOn)
  ) THEN RAISE(ABORT, 'ledger:year-excludes-period') END;
END;

CREATE TRIGGER Period_Validate_{op} BEFORE {op} ON AccountingPeriods
BEGIN
  SELECT CASE WHEN NOT EXISTS (
    SELECT 1 FROM FiscalYears y WHERE y.Id = NEW.FiscalYearId AND y.CompanyId = NEW.CompanyId
      AND NEW.StartsOn >= y.StartsOn AND NEW.EndsOn <= y.EndsOn
  ) THEN RAISE(ABORT, 'ledger:period-outside-year') END;
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM AccountingPeriods p WHERE p.Id <> NEW.Id AND p.CompanyId = NEW.CompanyId
      AND p.StartsOn <= NEW.EndsOn AND p.EndsOn >= NEW.StartsOn
  ) THEN RAISE(ABORT, 'ledger:overlapping-periods') END;
  SELECT CASE WHEN EXISTS (
    SELECT 1 FROM JournalEntries e JOIN AccountingPeriods p ON p.Id = e.AccountingPeriodId
    WHERE e.AccountingPeriodId = NEW.Id AND e.IsPosted = 1
      AND (NEW.CompanyId <> p.CompanyId OR NEW.FiscalYearId <> p.FiscalYearId
        OR NEW.StartsOn <> p.StartsOn OR NEW.EndsOn <> p.EndsOn)
  ) THEN RAISE(ABORT, 'ledger:period-has-postings') END;
END;", suppressTransaction: false);
            }
        }
    }
}
