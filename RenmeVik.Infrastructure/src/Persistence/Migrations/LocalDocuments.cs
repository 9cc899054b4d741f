/*
 * Creates the SQLite tables for stored document files and their event log. Documents holds each
 * file's bytes with its size, hash, media type and an optional link to a previous document of the
 * same company. DocumentEvents records Imported, Assigned and Unassigned events with an
 * autoincrement sequence. Most rules live in the database itself, as check constraints, composite
 * foreign keys on (Id, CompanyId) and a filtered unique index. The composite keys make every
 * reference stay within one company. Up creates the parent table before the child, and Down drops
 * them in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// Original receipts and their assignment history. Ledger file validation expects this as the second migration.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022110000_LocalDocuments")]
public sealed class LocalDocuments : Migration
{
    /// <summary>
    /// Builds Documents first, because DocumentEvents references it through a foreign key. The
    /// indexes are created after both tables exist.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Stores one row per file, with the bytes held inline in Content and not kept elsewhere.
        migrationBuilder.CreateTable(
            name: "Documents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ByteCount = table.Column<int>(type: "INTEGER", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Content = table.Column<byte[]>(type: "BLOB", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                FileName = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                MediaType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                PreviousDocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                // Id alone is the primary key. The pair key below exists only so that other rows
                // can reference (Id, CompanyId) together.
                table.PrimaryKey("PK_Documents", x => x.Id);
                // Because Id is already unique, this pair is unique too. It is the target that
                // lets composite foreign keys demand the child's CompanyId equal the document's.
                table.UniqueConstraint("AK_Documents_Id_CompanyId", x => new { x.Id, x.CompanyId });
                // SQLite's loose typing would accept text in a BLOB column, so typeof rejects it.
                // ByteCount must lie between 1 and 20971520 and equal the real length, so an empty
                // file or a mismatched count fails the insert.
                table.CheckConstraint("CK_Document_Content", "typeof(Content) = 'blob' AND ByteCount BETWEEN 1 AND 20971520 AND length(Content) = ByteCount");
                // The GLOB pattern matches any character outside 0-9 and A-F, so a 64-character
                // lowercase hex hash is rejected. Only the five listed media types are accepted,
                // compared exactly as written.
                table.CheckConstraint("CK_Document_Metadata", "length(trim(FileName)) BETWEEN 1 AND 240 AND length(Sha256) = 64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND MediaType IN ('application/pdf','application/xml','image/png','image/jpeg','image/tiff')");
                // This only forbids a document naming itself as its own predecessor.
                table.CheckConstraint("CK_Document_Previous", "PreviousDocumentId IS NULL OR PreviousDocumentId <> Id");
                // Restrict means a company that still has documents cannot be deleted.
                table.ForeignKey(
                    name: "FK_Documents_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // The predecessor must belong to the same company. When PreviousDocumentId is
                // NULL, SQLite does not check the composite key at all.
                table.ForeignKey(
                    name: "FK_Documents_Documents_PreviousDocumentId_CompanyId",
                    columns: x => new { x.PreviousDocumentId, x.CompanyId },
                    principalTable: "Documents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Holds one row per event on a document, in the order given by Sequence.
        migrationBuilder.CreateTable(
            name: "DocumentEvents",
            columns: table => new
            {
                Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Actor = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                EventType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                JournalEntryId = table.Column<Guid>(type: "TEXT", nullable: true),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // With Sqlite:Autoincrement, sequence numbers only grow and are not reused after a
                // delete. This makes them usable as a global event order.
                table.PrimaryKey("PK_DocumentEvents", x => x.Sequence);
                // An Imported event must have no journal entry, and Assigned or Unassigned must
                // name one. Any other EventType fails every branch and is rejected.
                table.CheckConstraint("CK_DocumentEvent_Metadata", "length(trim(Actor)) BETWEEN 1 AND 200 AND ((EventType = 'Imported' AND JournalEntryId IS NULL) OR (EventType IN ('Assigned','Unassigned') AND JournalEntryId IS NOT NULL))");
                // The event's CompanyId must match the document's company, through the Documents
                // pair key.
                table.ForeignKey(
                    name: "FK_DocumentEvents_Documents_DocumentId_CompanyId",
                    columns: x => new { x.DocumentId, x.CompanyId },
                    principalTable: "Documents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
                // For Imported events JournalEntryId is NULL, so this key is skipped for them.
                table.ForeignKey(
                    name: "FK_DocumentEvents_JournalEntries_JournalEntryId_CompanyId",
                    columns: x => new { x.JournalEntryId, x.CompanyId },
                    principalTable: "JournalEntries",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Serves reading one company's events in sequence order.
        migrationBuilder.CreateIndex(
            name: "IX_DocumentEvents_CompanyId_Sequence",
            table: "DocumentEvents",
            columns: new[] { "CompanyId", "Sequence" });

        // The filter limits uniqueness to Imported rows, so a document has at most one Imported
        // event but any number of Assigned or Unassigned ones.
        migrationBuilder.CreateIndex(
            name: "IX_DocumentEvents_DocumentId",
            table: "DocumentEvents",
            column: "DocumentId",
            unique: true,
            filter: "EventType = 'Imported'");

        migrationBuilder.CreateIndex(
            name: "IX_DocumentEvents_DocumentId_CompanyId",
            table: "DocumentEvents",
            columns: new[] { "DocumentId", "CompanyId" });

        // Serves finding the latest event of one document for one journal entry by ordering on
        // Sequence.
        migrationBuilder.CreateIndex(
            name: "IX_DocumentEvents_DocumentId_JournalEntryId_Sequence",
            table: "DocumentEvents",
            columns: new[] { "DocumentId", "JournalEntryId", "Sequence" });

        migrationBuilder.CreateIndex(
            name: "IX_DocumentEvents_JournalEntryId_CompanyId",
            table: "DocumentEvents",
            columns: new[] { "JournalEntryId", "CompanyId" });

        // The same content hash can be stored only once per company, while two companies may hold
        // the same file.
        migrationBuilder.CreateIndex(
            name: "IX_Documents_CompanyId_Sha256",
            table: "Documents",
            columns: new[] { "CompanyId", "Sha256" },
            unique: true);

        // Backs the self-reference to a previous document.
        migrationBuilder.CreateIndex(
            name: "IX_Documents_PreviousDocumentId_CompanyId",
            table: "Documents",
            columns: new[] { "PreviousDocumentId", "CompanyId" });
    }

    /// <summary>
    /// Children are dropped before their parents, because the foreign keys restrict deletes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "DocumentEvents");
        migrationBuilder.DropTable(name: "Documents");
    }
}
