/*
 * Installs SQLite triggers that make the VAT ledger append-only and hash-chained per company.
 * VatRecords and VatAmounts reject every update and delete. A VatStates row must start at Count 0
 * and cannot be deleted. Each entry must be written in one order: insert the record with Sequence
 * Count+1, insert its amounts, then raise the state's Count by exactly one.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RenmeVik.Infrastructure.Persistence.Migrations {
/// <inheritdoc />
public partial class LocalVatPreparation : Migration
{
    /// <summary>
    /// A record is accepted only if its PreviousHash equals the company's latest Sha256 (empty for
    /// the first record) and its Version is one above the highest for the same Kind and SubjectId.
    /// A Kind 2 record must also name a posted journal entry of the same company. Example: with
    /// Count 3, record Sequence 4 and its amounts pass. Updating Count to 4 then succeeds because
    /// four records exist, and from then on amounts for that record abort.
    /// </summary>
    static void InstallVatGuards(MigrationBuilder m){foreach(string c in new[]{"VatRecords","VatAmounts"}){m.Sql($"CREATE TRIGGER {c}_NoUPDATE BEFORE UPDATE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;");m.Sql($"CREATE TRIGGER {c}_NoDELETE BEFORE DELETE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;");}m.Sql("CREATE TRIGGER VatState_Create BEFORE INSERT ON VatStates WHEN NEW.Count<>0\n  BEGIN SELECT RAISE(ABORT,'ledger:vat-state'); END;\n" +
"CREATE TRIGGER VatState_NoDELETE BEFORE DELETE ON VatStates\n  BEGIN SELECT RAISE(ABORT,'ledger:immutable-vat'); END;\n" +
"CREATE TRIGGER VatState_Advance BEFORE UPDATE ON VatStates BEGIN\n" +
"  SELECT CASE WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.Count<>OLD.Count+1 OR NEW.Count<>(SELECT count(*) FROM VatRecords r WHERE r.CompanyId=OLD.CompanyId)\n    THEN RAISE(ABORT,'ledger:vat-state-count') END;\nEND;\n" +
"CREATE TRIGGER VatRecord_Append BEFORE INSERT ON VatRecords BEGIN\n" +
"  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM VatStates s WHERE s.CompanyId=NEW.CompanyId AND NEW.Sequence=s.Count+1 AND s.Count=(SELECT count(*) FROM VatRecords r WHERE r.CompanyId=s.CompanyId))\n" +
"    OR NEW.PreviousHash<>coalesce((SELECT r.Sha256 FROM VatRecords r WHERE r.CompanyId=NEW.CompanyId ORDER BY r.Sequence DESC LIMIT 1),'')\n" +
"    OR NEW.Version<>coalesce((SELECT max(r.Version) FROM VatRecords r WHERE r.CompanyId=NEW.CompanyId AND r.Kind=NEW.Kind AND r.SubjectId=NEW.SubjectId),0)+1\n" +
"    OR (NEW.Kind=2 AND NOT EXISTS(SELECT 1 FROM JournalEntries j WHERE j.Id=NEW.SubjectId AND j.CompanyId=NEW.CompanyId AND j.IsPosted=1))\n    THEN RAISE(ABORT,'ledger:vat-chain') END;\nEND;\n" +
"CREATE TRIGGER VatAmount_Source BEFORE INSERT ON VatAmounts BEGIN\n" +
"  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM VatRecords r JOIN VatStates s ON s.CompanyId=r.CompanyId WHERE r.Id=NEW.RecordId AND r.CompanyId=NEW.CompanyId AND r.Kind=2 AND r.SubjectId=NEW.JournalId AND r.Sequence=s.Count+1)\n    THEN RAISE(ABORT,'ledger:vat-source') END;\nEND;");}
}
}
