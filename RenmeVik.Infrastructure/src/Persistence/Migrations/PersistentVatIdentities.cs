/*
 * Creates an append-only history of each company's invoice-sender VAT id, with one row per version
 * and VatId allowed to be NULL. Triggers reject every update and delete. An insert is accepted
 * only as the next link in a hash chain: Version must be the company's current highest plus one,
 * and PreviousHash must be the Sha256 of that highest version, or empty for the first. For
 * example, with versions 1 and 2 stored, only Version 3 carrying version 2's hash fits. Down drops
 * the table together with its triggers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations;

[DbContext(typeof(LedgerDbContext))]
[Migration("20261023170000_PersistentVatIdentities")]
public sealed class PersistentVatIdentities : Migration
{
 /// <summary>
 /// Version is kept within 1 to 2147483647, the range of a positive 32-bit signed int.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(
 """
CREATE TABLE InvoiceSenderVatRecords (
    CompanyId TEXT NOT NULL REFERENCES Companies(Id) ON DELETE RESTRICT,
    Version INTEGER NOT NULL CHECK(Version BETWEEN 1 AND 2147483647),
    VatId TEXT NULL CHECK(VatId IS NULL OR length(trim(VatId)) BETWEEN 1 AND 40),
    CreatedUtc TEXT NOT NULL, Actor TEXT NOT NULL CHECK(length(trim(Actor)) BETWEEN 1 AND 200),
    PreviousHash TEXT NOT NULL CHECK(length(PreviousHash) IN (0,64)),
    Sha256 TEXT NOT NULL CHECK(length(Sha256)=64 AND Sha256 NOT GLOB '*[^0-9A-F]*'),
    PRIMARY KEY(CompanyId,Version));
CREATE TRIGGER InvoiceSenderVat_NoUpdate BEFORE UPDATE ON InvoiceSenderVatRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-sender-vat'); END;
CREATE TRIGGER InvoiceSenderVat_NoDelete BEFORE DELETE ON InvoiceSenderVatRecords BEGIN SELECT RAISE(ABORT,'ledger:immutable-sender-vat'); END;
CREATE TRIGGER InvoiceSenderVat_Sequence BEFORE INSERT ON InvoiceSenderVatRecords
WHEN NEW.Version<>(SELECT coalesce(max(Version),0)+1 FROM InvoiceSenderVatRecords WHERE CompanyId=NEW.CompanyId)
  OR NEW.PreviousHash<>coalesce((SELECT Sha256 FROM InvoiceSenderVatRecords WHERE CompanyId=NEW.CompanyId ORDER BY Version DESC LIMIT 1),'')
BEGIN SELECT RAISE(ABORT,'ledger:sender-vat-predecessor'); END;
""");
 protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("DROP TABLE InvoiceSenderVatRecords;");
}
