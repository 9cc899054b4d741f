/*
 * Creates one OCR booking draft row per company and document, holding optional booking fields as
 * length-limited text. Down drops the table only when it holds no drafts.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;
[DbContext(typeof(LedgerDbContext)),Migration("20261126210000_OcrBookingDrafts")]
public sealed class OcrBookingDrafts:Migration{
 /// <summary>
 /// Each foreign key pairs the referenced id with CompanyId, so the document and both accounts must
 /// belong to the draft's own company. Version must be exactly 36 characters, and Amount stays
 /// within 24.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("CREATE TABLE OcrBookingDrafts (\n  CompanyId TEXT NOT NULL REFERENCES Companies(Id) ON DELETE RESTRICT,\n  DocumentId TEXT NOT NULL,\n  Version TEXT NOT NULL CHECK(length(Version) = 36),\n  BookingDate TEXT NULL CHECK(length(BookingDate) <= 10),\n  DocumentNumber TEXT NULL CHECK(length(DocumentNumber) <= 100),\n  Description TEXT NULL CHECK(length(Description) <= 500),\n  Amount TEXT NULL CHECK(length(Amount) <= 24),\n  DebitAccountId TEXT NULL,\n  CreditAccountId TEXT NULL,\n  PRIMARY KEY (CompanyId, DocumentId),\n  FOREIGN KEY (DocumentId, CompanyId) REFERENCES Documents(Id, CompanyId) ON DELETE RESTRICT,\n  FOREIGN KEY (DebitAccountId, CompanyId) REFERENCES Accounts(Id, CompanyId) ON DELETE RESTRICT,\n  FOREIGN KEY (CreditAccountId, CompanyId) REFERENCES Accounts(Id, CompanyId) ON DELETE RESTRICT\n);",false);
 /// <summary>
 /// The guard turns a nonzero draft count into a CHECK violation, which stops the script before
 /// DROP TABLE runs.
 /// </summary>
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("CREATE TEMP TABLE OcrBookingDraftDownGuard(DraftCount INTEGER CHECK(DraftCount = 0));\nINSERT INTO OcrBookingDraftDownGuard SELECT count(*) FROM OcrBookingDrafts;\nDROP TABLE OcrBookingDraftDownGuard;\nDROP TABLE OcrBookingDrafts;",false);
}
