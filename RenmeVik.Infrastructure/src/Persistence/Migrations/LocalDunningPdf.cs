/*
 * Installs SQLite triggers that make stored dunning PDFs append-only and keep each company's
 * counter in DunningPdfStates equal to its DunningPdfs rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    public partial class LocalDunningPdf : Migration
    {
        /// <summary>
        /// Each trigger blocks an offending statement with RAISE(ABORT) and a 'ledger:' message.
        /// </summary>
        private static void InstallPdfGuards(MigrationBuilder m)
        {
            // A PDF insert needs the state count to equal the existing rows, Sequence to be that
            // count plus one, and a Kind 3 DunningRecords row with the same company and hash, so
            // the PDF must be inserted before the state is advanced. For example, with count 2 you
            // insert Sequence 3, then update the count to 3, which now matches the three rows.
            m.Sql("CREATE TRIGGER DunningPdfStates_Initial BEFORE INSERT ON DunningPdfStates WHEN NEW.Count<>0 BEGIN SELECT RAISE(ABORT,'ledger:pdf-initial'); END;\nCREATE TRIGGER DunningPdfStates_NoDELETE BEFORE DELETE ON DunningPdfStates BEGIN SELECT RAISE(ABORT,'ledger:immutable-pdf-count'); END;\nCREATE TRIGGER DunningPdfStates_Advance BEFORE UPDATE ON DunningPdfStates WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.Count<>OLD.Count+1 OR NEW.Count<>(SELECT count(*) FROM DunningPdfs WHERE CompanyId=OLD.CompanyId) BEGIN SELECT RAISE(ABORT,'ledger:pdf-counter'); END;\nCREATE TRIGGER DunningPdfs_NoUPDATE BEFORE UPDATE ON DunningPdfs BEGIN SELECT RAISE(ABORT,'ledger:immutable-pdf'); END;\nCREATE TRIGGER DunningPdfs_NoDELETE BEFORE DELETE ON DunningPdfs BEGIN SELECT RAISE(ABORT,'ledger:immutable-pdf'); END;\nCREATE TRIGGER DunningPdfs_Append BEFORE INSERT ON DunningPdfs BEGIN\n  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM DunningPdfStates s WHERE s.CompanyId=NEW.CompanyId AND NEW.Sequence=s.Count+1 AND s.Count=(SELECT count(*) FROM DunningPdfs p WHERE p.CompanyId=s.CompanyId))\n    OR NOT EXISTS(SELECT 1 FROM DunningRecords r WHERE r.Id=NEW.DocumentId AND r.CompanyId=NEW.CompanyId AND r.Kind=3 AND r.Sha256=NEW.SourceSha256)\n    THEN RAISE(ABORT,'ledger:pdf-source-sequence') END;\nEND;", suppressTransaction: false);
        }
    }
}
