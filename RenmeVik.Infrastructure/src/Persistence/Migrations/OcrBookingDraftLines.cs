/*
 * Creates line storage for OCR booking drafts, keyed by company, document and a position from 0 to
 * 99. This limits a draft to 100 lines. Down drops the table only when it is empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RenmeVik.Infrastructure.Persistence.Migrations;
[DbContext(typeof(LedgerDbContext)),Migration("20261126223000_OcrBookingDraftLines")]
public sealed class OcrBookingDraftLines:Migration{
 /// <summary>
 /// Lines are deleted with their parent draft, while an account still used by a line cannot be
 /// deleted. This migration's id sorts after OcrBookingDrafts, so the parent table already exists.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("CREATE TABLE OcrBookingDraftLines (\n  CompanyId TEXT NOT NULL,\n  DocumentId TEXT NOT NULL,\n  Position INTEGER NOT NULL CHECK(Position BETWEEN 0 AND 99),\n  AccountId TEXT NULL,\n  Debit TEXT NULL CHECK(length(Debit) <= 24),\n  Credit TEXT NULL CHECK(length(Credit) <= 24),\n  PRIMARY KEY (CompanyId, DocumentId, Position),\n  FOREIGN KEY (CompanyId, DocumentId) REFERENCES OcrBookingDrafts(CompanyId, DocumentId) ON DELETE CASCADE,\n  FOREIGN KEY (AccountId, CompanyId) REFERENCES Accounts(Id, CompanyId) ON DELETE RESTRICT\n);",false);
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("CREATE TEMP TABLE OcrBookingDraftLinesDownGuard(LineCount INTEGER CHECK(LineCount = 0));\nINSERT INTO OcrBookingDraftLinesDownGuard SELECT count(*) FROM OcrBookingDraftLines;\nDROP TABLE OcrBookingDraftLinesDownGuard;\nDROP TABLE OcrBookingDraftLines;",false);
}
