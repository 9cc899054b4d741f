/*
 * Creates the invoice tables. Invoices stores every version of an invoice as its own row, with
 * totals, dates, a partner snapshot and links to accounts, a partner, a document and a journal
 * entry. InvoiceLines holds the positions of each row. InvoiceEvents records numbered actions per
 * invoice. Check constraints encode the amount arithmetic, the version chain and which columns
 * each Action value must fill. Composite foreign keys on (Id, CompanyId) keep every reference
 * inside one company. By ID it sorts after LocalDocuments, whose Documents table it references.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// Open items: invoice versions, their lines and their payment history.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022140000_LocalInvoices")]
public sealed class LocalInvoices : Migration
{
    /// <summary>
    /// Creates Invoices first, because both the lines and the events reference it. All indexes are
    /// created last.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Holds one row per invoice version. Earlier versions stay as rows, and a later one points
        // back to them through ReplacesInvoiceId.
        migrationBuilder.CreateTable(
            name: "Invoices",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                BookingDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                DueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                GrossCents = table.Column<long>(type: "INTEGER", nullable: false),
                InvoiceDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                JournalEntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                LineCount = table.Column<int>(type: "INTEGER", nullable: false),
                Nature = table.Column<int>(type: "INTEGER", nullable: false),
                NetCents = table.Column<long>(type: "INTEGER", nullable: false),
                Number = table.Column<string>(type: "TEXT", nullable: false),
                NumberKey = table.Column<string>(type: "TEXT", nullable: false),
                NumberScope = table.Column<Guid>(type: "TEXT", nullable: false),
                OriginalInvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                PartnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                PartnerSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                PersonalAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                RecordVersion = table.Column<int>(type: "INTEGER", nullable: false),
                ReplacesInvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReviewNote = table.Column<string>(type: "TEXT", nullable: false),
                ServiceDescription = table.Column<string>(type: "TEXT", nullable: false),
                SnapshotHash = table.Column<string>(type: "TEXT", nullable: false),
                TaxCents = table.Column<long>(type: "INTEGER", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Id is unique on its own. The pair key exists so that references can be checked
                // together with the company.
                table.PrimaryKey("PK_Invoices", x => x.Id);
                // Serves as the target for the two self-references and for the lines and events.
                // It forces each of them into the invoice's company.
                table.UniqueConstraint("AK_Invoices_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // The typeof checks reject REAL or TEXT values, so amounts stay whole cents, and
                // gross must equal net plus tax exactly. For example, net 10000 with tax 1900
                // needs gross 11900, and 11899 fails. LineCount must lie between 1 and 500.
                table.CheckConstraint("CK_Invoice_Amounts", "typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND typeof(GrossCents)='integer' AND NetCents>0 AND TaxCents>=0 AND GrossCents>=NetCents AND GrossCents-NetCents=TaxCents AND LineCount BETWEEN 1 AND 500");
                // EF Core's SQLite provider stores DateOnly as yyyy-MM-dd text, so string
                // comparison follows date order. The comparison with 0001-01-01 rejects a default
                // DateOnly. The due date may equal the invoice date but not come before it.
                table.CheckConstraint("CK_Invoice_Dates", "InvoiceDate>'0001-01-01' AND BookingDate>'0001-01-01' AND DueDate>=InvoiceDate");
                // Version 1 must not replace anything, and every later version must name a
                // different row. For example, a RecordVersion 3 row with a NULL ReplacesInvoiceId
                // is rejected. Nature 2 requires an OriginalInvoiceId other than itself, while
                // Nature 1 forbids one. Kind and Nature accept only 1 or 2.
                table.CheckConstraint("CK_Invoice_Identity", "Kind IN (1,2) AND Nature IN (1,2) AND length(trim(Number)) BETWEEN 1 AND 100 AND length(NumberKey) BETWEEN 1 AND 100 AND RecordVersion>=1 AND ((RecordVersion=1 AND ReplacesInvoiceId IS NULL) OR (RecordVersion>1 AND ReplacesInvoiceId IS NOT NULL AND ReplacesInvoiceId<>Id)) AND ((Nature=1 AND OriginalInvoiceId IS NULL) OR (Nature=2 AND OriginalInvoiceId IS NOT NULL AND OriginalInvoiceId<>Id))");
                // json_valid rejects a snapshot that is not parseable JSON, and the snapshot may
                // hold at most 16384 characters. SnapshotHash must be 64 uppercase hex characters.
                // The two texts must hold 1 to 1000 characters after trimming.
                table.CheckConstraint("CK_Invoice_Text", "length(trim(ServiceDescription)) BETWEEN 1 AND 1000 AND length(trim(ReviewNote)) BETWEEN 1 AND 1000 AND json_valid(PartnerSnapshotJson) AND length(PartnerSnapshotJson)<=16384 AND length(SnapshotHash)=64 AND SnapshotHash NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                // The personal account must be an account of the invoice's company.
                table.ForeignKey(
                    name: "FK_Invoices_Accounts_PersonalAccountId_CompanyId",
                    columns: x => new { x.PersonalAccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // The partner must belong to the same company.
                table.ForeignKey(
                    name: "FK_Invoices_BusinessPartners_PartnerId_CompanyId",
                    columns: x => new { x.PartnerId, x.CompanyId },
                    principalTable: "BusinessPartners",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // DocumentId may be NULL, and then SQLite skips this key.
                table.ForeignKey(
                    name: "FK_Invoices_Documents_DocumentId_CompanyId",
                    columns: x => new { x.DocumentId, x.CompanyId },
                    principalTable: "Documents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // The original invoice must be another invoice of the same company, and must exist
                // when Nature is 2.
                table.ForeignKey(
                    name: "FK_Invoices_Invoices_OriginalInvoiceId_CompanyId",
                    columns: x => new { x.OriginalInvoiceId, x.CompanyId },
                    principalTable: "Invoices",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // Links a later version to the row it replaces, within the same company.
                table.ForeignKey(
                    name: "FK_Invoices_Invoices_ReplacesInvoiceId_CompanyId",
                    columns: x => new { x.ReplacesInvoiceId, x.CompanyId },
                    principalTable: "Invoices",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // Every invoice row needs a journal entry of its own company, because
                // JournalEntryId is not nullable.
                table.ForeignKey(
                    name: "FK_Invoices_JournalEntries_JournalEntryId_CompanyId",
                    columns: x => new { x.JournalEntryId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Holds the history of each invoice as numbered events. Version counts the events per
        // invoice, and Sequence orders them across all invoices.
        migrationBuilder.CreateTable(
            name: "InvoiceEvents",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Action = table.Column<int>(type: "INTEGER", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                AmountCents = table.Column<long>(type: "INTEGER", nullable: false),
                CashAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreditInvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                EffectiveDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                JournalEntryId = table.Column<Guid>(type: "TEXT", nullable: true),
                Note = table.Column<string>(type: "TEXT", nullable: false),
                ReversesEventId = table.Column<Guid>(type: "TEXT", nullable: true),
                TaxReviewed = table.Column<bool>(type: "INTEGER", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Sequence orders events across all invoices and is never reused, since it uses
                // AUTOINCREMENT.
                table.PrimaryKey("PK_InvoiceEvents", x => x.Sequence);
                // A separate Guid identity gives reversals a stable target, scoped to the company.
                table.UniqueConstraint("AK_InvoiceEvents_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // Each Action value fixes which columns must be filled. Action 1 occurs only at
                // Version 1, with amount 0 and no links. Actions 2 and 3 need a positive amount
                // and a journal entry; 2 also needs a cash account, and 3 needs TaxReviewed.
                // Action 4 needs a positive amount and a credit invoice other than the invoice
                // itself. Action 5 needs amount 0 and a reversed event. Action 6 needs amount 0
                // and no links. Any other Action value fails every branch.
                table.CheckConstraint("CK_InvoiceEvent", "Version>=1 AND EffectiveDate>'0001-01-01' AND typeof(AmountCents)='integer' AND length(trim(Note)) BETWEEN 1 AND 1000 AND length(trim(Actor)) BETWEEN 1 AND 200 AND ((Action=1 AND Version=1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=2 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NOT NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=3 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NOT NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=1) OR (Action=4 AND Version>1 AND AmountCents>0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NOT NULL AND CreditInvoiceId<>InvoiceId AND ReversesEventId IS NULL AND TaxReviewed=0) OR (Action=5 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NOT NULL AND TaxReviewed=0) OR (Action=6 AND Version>1 AND AmountCents=0 AND JournalEntryId IS NULL AND CashAccountId IS NULL AND CreditInvoiceId IS NULL AND ReversesEventId IS NULL AND TaxReviewed=0))");
                // A NULL CashAccountId, as in every action except 2, skips this check.
                table.ForeignKey(
                    name: "FK_InvoiceEvents_Accounts_CashAccountId_CompanyId",
                    columns: x => new { x.CashAccountId, x.CompanyId },
                    principalTable: "Accounts",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // A reversal must target an event of the same company, through the Id and
                // CompanyId pair key.
                table.ForeignKey(
                    name: "FK_InvoiceEvents_InvoiceEvents_ReversesEventId_CompanyId",
                    columns: x => new { x.ReversesEventId, x.CompanyId },
                    principalTable: "InvoiceEvents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // The credit invoice must belong to the event's company.
                table.ForeignKey(
                    name: "FK_InvoiceEvents_Invoices_CreditInvoiceId_CompanyId",
                    columns: x => new { x.CreditInvoiceId, x.CompanyId },
                    principalTable: "Invoices",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // Every event belongs to one invoice of its own company.
                table.ForeignKey(
                    name: "FK_InvoiceEvents_Invoices_InvoiceId_CompanyId",
                    columns: x => new { x.InvoiceId, x.CompanyId },
                    principalTable: "Invoices",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // Checked only for actions 2 and 3, the only ones that carry a journal entry.
                table.ForeignKey(
                    name: "FK_InvoiceEvents_JournalEntries_JournalEntryId_CompanyId",
                    columns: x => new { x.JournalEntryId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Holds one row per position of an invoice version.
        migrationBuilder.CreateTable(
            name: "InvoiceLines",
            columns: table => new
            {
                InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                Position = table.Column<int>(type: "INTEGER", nullable: false),
                Category = table.Column<int>(type: "INTEGER", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: false),
                NetCents = table.Column<long>(type: "INTEGER", nullable: false),
                RateBasisPoints = table.Column<int>(type: "INTEGER", nullable: false),
                TaxCents = table.Column<long>(type: "INTEGER", nullable: false),
                TaxNote = table.Column<string>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // Positions run from 0 to 499, so an invoice row can hold at most 500 lines, the
                // same upper bound as LineCount.
                table.PrimaryKey("PK_InvoiceLines", x => new { x.InvoiceId, x.Position });
                // RateBasisPoints runs from 0 to 10000, so 1900 stands for 19 %. Categories 3 and
                // 4 require rate 0 and tax 0, and any line with rate 0 must have tax 0. The tax
                // amount itself is not derived from the rate here.
                table.CheckConstraint("CK_InvoiceLine", "Position BETWEEN 0 AND 499 AND typeof(NetCents)='integer' AND typeof(TaxCents)='integer' AND NetCents>0 AND TaxCents>=0 AND Category BETWEEN 1 AND 4 AND RateBasisPoints BETWEEN 0 AND 10000 AND (Category NOT IN (3,4) OR (RateBasisPoints=0 AND TaxCents=0)) AND (RateBasisPoints<>0 OR TaxCents=0) AND length(trim(Description)) BETWEEN 1 AND 500 AND length(trim(TaxNote)) BETWEEN 1 AND 1000");
                // The line's company must match its invoice's company.
                table.ForeignKey(
                    name: "FK_InvoiceLines_Invoices_InvoiceId_CompanyId",
                    columns: x => new { x.InvoiceId, x.CompanyId },
                    principalTable: "Invoices",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_CashAccountId_CompanyId",
            table: "InvoiceEvents",
            columns: new[] { "CashAccountId", "CompanyId" });

        // Serves reading one company's invoice events in sequence order.
        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_CompanyId_Sequence",
            table: "InvoiceEvents",
            columns: new[] { "CompanyId", "Sequence" });

        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_CreditInvoiceId_CompanyId",
            table: "InvoiceEvents",
            columns: new[] { "CreditInvoiceId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_InvoiceId_CompanyId",
            table: "InvoiceEvents",
            columns: new[] { "InvoiceId", "CompanyId" });

        // Each version number occurs once per invoice, so a second event with Version 2 is
        // rejected. Together with the check above, this allows at most one Action 1 event per
        // invoice.
        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_InvoiceId_Version",
            table: "InvoiceEvents",
            columns: new[] { "InvoiceId", "Version" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_JournalEntryId_CompanyId",
            table: "InvoiceEvents",
            columns: new[] { "JournalEntryId", "CompanyId" });

        // An event can be reversed at most once. SQLite treats NULLs as distinct, so any number of
        // events without a reversal are allowed.
        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_ReversesEventId",
            table: "InvoiceEvents",
            column: "ReversesEventId",
            unique: true);

        // Composite index backing the reversal foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_InvoiceEvents_ReversesEventId_CompanyId",
            table: "InvoiceEvents",
            columns: new[] { "ReversesEventId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_InvoiceLines_InvoiceId_CompanyId",
            table: "InvoiceLines",
            columns: new[] { "InvoiceId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_CompanyId_JournalEntryId",
            table: "Invoices",
            columns: new[] { "CompanyId", "JournalEntryId" });

        // Within a company, Kind and NumberScope, each NumberKey gets one row per RecordVersion. A
        // second version 1 of the same key fails, while version 2 is allowed.
        migrationBuilder.CreateIndex(
            name: "IX_Invoices_CompanyId_Kind_NumberScope_NumberKey_RecordVersion",
            table: "Invoices",
            columns: new[] { "CompanyId", "Kind", "NumberScope", "NumberKey", "RecordVersion" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_DocumentId_CompanyId",
            table: "Invoices",
            columns: new[] { "DocumentId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_JournalEntryId_CompanyId",
            table: "Invoices",
            columns: new[] { "JournalEntryId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_OriginalInvoiceId_CompanyId",
            table: "Invoices",
            columns: new[] { "OriginalInvoiceId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_PartnerId_CompanyId",
            table: "Invoices",
            columns: new[] { "PartnerId", "CompanyId" });

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_PersonalAccountId_CompanyId",
            table: "Invoices",
            columns: new[] { "PersonalAccountId", "CompanyId" });

        // A row can be replaced only once, so the versions of an invoice form a single chain
        // without branches. NULLs in version-1 rows do not collide.
        migrationBuilder.CreateIndex(
            name: "IX_Invoices_ReplacesInvoiceId",
            table: "Invoices",
            column: "ReplacesInvoiceId",
            unique: true);

        // Composite index backing the replacement foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_Invoices_ReplacesInvoiceId_CompanyId",
            table: "Invoices",
            columns: new[] { "ReplacesInvoiceId", "CompanyId" });
    }

    /// <summary>
    /// Children are dropped before their parents, because the foreign keys restrict deletes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "InvoiceEvents");
        migrationBuilder.DropTable(name: "InvoiceLines");
        migrationBuilder.DropTable(name: "Invoices");
    }
}
