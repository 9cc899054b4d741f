using System;
using Microsoft.EntityFrameworkCore.Migrations;
namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    public partial class LocalElsterPreparation : Migration
    {
        private static void InstallElsterGuards(MigrationBuilder m)
        {
            // Both tables abort every UPDATE and DELETE, so rows can only be added.
            foreach(var c in new[] { "ElsterRecords", "ElsterAmounts" })
            {
                m.Sql($"CREATE TRIGGER {c}_NoUPDATE BEFORE UPDATE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;");
                m.Sql($"CREATE TRIGGER {c}_NoDELETE BEFORE DELETE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;");
            }
            // Write steps in this order: insert the record with Sequence = Count+1, then its
            // amounts, which only match while the state still lags one behind, then raise the
            // state Count by exactly one to equal the record count. A company's state row must
            // start at Count 0. The first record's PreviousHash must be the empty string, and
            // Version counts from 1 per Kind and SubjectId.
            m.Sql("CREATE TRIGGER ElsterState_Create BEFORE INSERT ON ElsterStates WHEN NEW.Count<>0\n  BEGIN SELECT RAISE(ABORT,'ledger:elster-state'); END;\nCREATE TRIGGER ElsterState_NoDELETE BEFORE DELETE ON ElsterStates\n  BEGIN SELECT RAISE(ABORT,'ledger:immutable-elster-preparation'); END;\nCREATE TRIGGER ElsterState_Advance BEFORE UPDATE ON ElsterStates BEGIN\n  SELECT CASE WHEN NEW.CompanyId<>OLD.CompanyId OR NEW.Count<>OLD.Count+1 OR NEW.Count<>(SELECT count(*) FROM ElsterRecords r WHERE r.CompanyId=OLD.CompanyId)\n    THEN RAISE(ABORT,'ledger:elster-state-count') END;\nEND;\nCREATE TRIGGER ElsterRecord_Append BEFORE INSERT ON ElsterRecords BEGIN\n  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM ElsterStates s WHERE s.CompanyId=NEW.CompanyId AND NEW.Sequence=s.Count+1 AND s.Count=(SELECT count(*) FROM ElsterRecords r WHERE r.CompanyId=s.CompanyId))\n    OR NEW.PreviousHash<>coalesce((SELECT r.Sha256 FROM ElsterRecords r WHERE r.CompanyId=NEW.CompanyId ORDER BY r.Sequence DESC LIMIT 1),'')\n    OR NEW.Version<>coalesce((SELECT max(r.Version) FROM ElsterRecords r WHERE r.CompanyId=NEW.CompanyId AND r.Kind=NEW.Kind AND r.SubjectId=NEW.SubjectId),0)+1\n    OR (NEW.ProfileRecordId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM ElsterRecords p WHERE p.Id=NEW.ProfileRecordId AND p.CompanyId=NEW.CompanyId AND p.Kind='Profil'))\n    OR (NEW.VatRecordId IS NOT NULL AND NOT EXISTS(SELECT 1 FROM VatRecords v WHERE v.Id=NEW.VatRecordId AND v.CompanyId=NEW.CompanyId AND v.Kind=3))\n    THEN RAISE(ABORT,'ledger:elster-chain-or-source') END;\nEND;\nCREATE TRIGGER ElsterAmount_Source BEFORE INSERT ON ElsterAmounts BEGIN\n  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM ElsterRecords r JOIN ElsterStates s ON s.CompanyId=r.CompanyId WHERE r.Id=NEW.RecordId AND r.CompanyId=NEW.CompanyId AND r.Kind='Vorbereitung' AND r.Sequence=s.Count+1)\n    THEN RAISE(ABORT,'ledger:elster-amount-source') END;\nEND;");
        }
    }
}
