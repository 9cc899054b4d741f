/*
 * Creates the tables for received e-invoices and their numbered validation results. Each
 * EInvoiceReceipts row adds data to exactly one Documents row, keyed by its DocumentId.
 * EInvoiceValidations stores numbered results per receipt, each with payload bytes and a hash.
 * Composite keys on (DocumentId, CompanyId) keep every row in its document's company. By its ID
 * this migration sorts after LocalDocuments, whose Documents table it references.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;

/// <summary>
/// Receipts of structured e-invoices and their validation results.
/// </summary>
[DbContext(typeof(LedgerDbContext))]
[Migration("20261022160000_LocalEInvoices")]
public sealed class LocalEInvoices : Migration
{
    /// <summary>
    /// Creates the receipt table before the validations that reference it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "EInvoiceReceipts",
            columns: table => new
            {
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ReceivedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Keying by DocumentId allows at most one receipt per document.
                table.PrimaryKey("PK_EInvoiceReceipts", x => x.DocumentId);
                // Gives validations a pair to reference, so their CompanyId must equal the
                // receipt's.
                table.UniqueConstraint("AK_EInvoiceReceipts_DocumentId_CompanyId", x => new { x.DocumentId, x.CompanyId });
                // Version must lie between 1 and 100000, and Actor must hold 1 to 200 characters
                // after trimming. Version 0 or a blank actor fails the insert.
                table.CheckConstraint("CK_EInvoiceReceipt", "Version BETWEEN 1 AND 100000 AND length(trim(Actor)) BETWEEN 1 AND 200");
                // The receipt must point to a document of the same company. Restrict blocks
                // deleting a document that has a receipt.
                table.ForeignKey(
                    name: "FK_EInvoiceReceipts_Documents_DocumentId_CompanyId",
                    columns: x => new { x.DocumentId, x.CompanyId },
                    principalTable: "Documents",
                    principalColumns: new[] { "Id", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        // Holds one row per validation version of a receipt, each with its own payload.
        migrationBuilder.CreateTable(
            name: "EInvoiceValidations",
            columns: table => new
            {
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                Version = table.Column<int>(type: "INTEGER", nullable: false),
                Actor = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Payload = table.Column<byte[]>(type: "BLOB", nullable: false),
                Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The key (DocumentId, Version) lets versions 1, 2 and 3 of one document coexist,
                // but a second version 2 is rejected.
                table.PrimaryKey("PK_EInvoiceValidations", x => new { x.DocumentId, x.Version });
                // Status must lie between 1 and 4. Payload must be a real BLOB of 1 to 67108864
                // bytes, and Sha256 must be 64 uppercase hex characters. The length is checked
                // directly, since this table has no byte-count column.
                table.CheckConstraint("CK_EInvoiceValidation", "Version BETWEEN 1 AND 100000 AND Status BETWEEN 1 AND 4 AND typeof(Payload)='blob' AND length(Payload) BETWEEN 1 AND 67108864 AND length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*' AND length(trim(Actor)) BETWEEN 1 AND 200");
                // A validation can only be stored once a receipt exists for the same document and
                // company.
                table.ForeignKey(
                    name: "FK_EInvoiceValidations_EInvoiceReceipts_DocumentId_CompanyId",
                    columns: x => new { x.DocumentId, x.CompanyId },
                    principalTable: "EInvoiceReceipts",
                    principalColumns: new[] { "DocumentId", "CompanyId" },
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "IX_EInvoiceValidations_DocumentId_CompanyId",
            table: "EInvoiceValidations",
            columns: new[] { "DocumentId", "CompanyId" });
    }

    /// <summary>
    /// Children are dropped before their parents, because the foreign keys restrict deletes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "EInvoiceValidations");
        migrationBuilder.DropTable(name: "EInvoiceReceipts");
    }
}
