/*
 * Adds SQLite triggers that keep the Assets and AssetEvents tables append-only and tie each asset
 * and its history to posted journal lines. An Assets row cannot be deleted, and an update may
 * change only EventCount, raising it by exactly one so that it equals the number of stored
 * AssetEvents rows. The event must therefore be inserted before its asset's counter is raised: the
 * insert trigger checks the old count and the update trigger checks the new one. Further triggers
 * on JournalEntries, Accounts and PersonalAccounts block reversals, type changes and
 * personal-account entries that would break links held by assets or events.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RenmeVik.Infrastructure.Persistence;

#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations
{
    public partial class LocalAssetRegister : Migration
    {
        /// <summary>
        /// Installs every guard through one Sql call whose false argument leaves
        /// suppressTransaction off, so the statements run inside the migration's transaction. Each
        /// check uses RAISE(ABORT, message), which cancels the offending statement with a 'ledger:'
        /// code. An Assets insert needs EventCount 0, and active same-company accounts of Type 0
        /// and Type 4 that are not personal. It also needs a posted acquisition line, neither
        /// reversing nor reversed, that debits the asset account. Capacity example: if a line
        /// debiting 100000 cents already backs a 60000 asset that has no action 7 event, a new
        /// asset on that line may cost at most 40000.
        /// </summary>
        private static void InstallAssetGuards(MigrationBuilder m)
        {
            // An AssetEvents insert needs Version equal to the asset's EventCount plus one, and
            // PreviousHash equal to the latest event's Sha256, or the empty string for version 1,
            // which alone is action 1; nothing may follow action 7. An action 3 or 5 with a
            // JournalId must link a posted, same-company journal booked on the event's Date that
            // neither reverses nor is reversed. That journal must have exactly two lines,
            // crediting the asset account and debiting the expense or contra account by
            // AmountCents. Actions 4 and 6 undo an unreversed 3 or 5 of the same date; a 4 is
            // refused while any later 3 or any 5 stays unreversed.
            m.Sql("""
CREATE TRIGGER Assets_NoDELETE BEFORE DELETE ON Assets BEGIN SELECT RAISE(ABORT,'ledger:immutable-asset'); END;
CREATE TRIGGER Assets_NoUPDATE BEFORE UPDATE ON Assets BEGIN
  SELECT CASE WHEN NEW.Id<>OLD.Id OR NEW.CompanyId<>OLD.CompanyId OR NEW.NumberKey<>OLD.NumberKey OR NEW.AssetAccountId<>OLD.AssetAccountId OR NEW.ExpenseAccountId<>OLD.ExpenseAccountId
    OR NEW.AcquisitionJournalId<>OLD.AcquisitionJournalId OR NEW.SourcePosition<>OLD.SourcePosition OR NEW.DocumentId IS NOT OLD.DocumentId OR NEW.CostCents<>OLD.CostCents OR NEW.ResidualCents<>OLD.ResidualCents OR NEW.Payload<>OLD.Payload OR NEW.Sha256<>OLD.Sha256
    OR NEW.EventCount<>OLD.EventCount+1 OR NEW.EventCount<>(SELECT count(*) FROM AssetEvents e WHERE e.AssetId=OLD.Id)
    THEN RAISE(ABORT,'ledger:immutable-asset-or-event-count') END;
END;
CREATE TRIGGER Assets_Source BEFORE INSERT ON Assets BEGIN
  SELECT CASE WHEN NEW.EventCount<>0 OR NOT EXISTS(SELECT 1 FROM Accounts a WHERE a.Id=NEW.AssetAccountId AND a.CompanyId=NEW.CompanyId AND a.Type=0 AND a.IsActive=1)
    OR NOT EXISTS(SELECT 1 FROM Accounts a WHERE a.Id=NEW.ExpenseAccountId AND a.CompanyId=NEW.CompanyId AND a.Type=4 AND a.IsActive=1)
    OR EXISTS(SELECT 1 FROM PersonalAccounts p WHERE p.AccountId IN (NEW.AssetAccountId,NEW.ExpenseAccountId))
    OR NOT EXISTS(SELECT 1 FROM JournalEntries j JOIN JournalLines l ON l.JournalEntryId=j.Id WHERE j.Id=NEW.AcquisitionJournalId AND j.CompanyId=NEW.CompanyId AND j.IsPosted=1 AND j.ReversesEntryId IS NULL AND l.Position=NEW.SourcePosition AND l.AccountId=NEW.AssetAccountId AND l.CreditCents=0 AND l.DebitCents>0 AND NOT EXISTS(SELECT 1 FROM JournalEntries s WHERE s.ReversesEntryId=j.Id))
    OR NEW.CostCents>(SELECT l.DebitCents FROM JournalLines l WHERE l.JournalEntryId=NEW.AcquisitionJournalId AND l.Position=NEW.SourcePosition)-coalesce((SELECT sum(a.CostCents) FROM Assets a WHERE a.AcquisitionJournalId=NEW.AcquisitionJournalId AND a.SourcePosition=NEW.SourcePosition AND NOT EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=a.Id AND e.Action=7)),0)
    THEN RAISE(ABORT,'ledger:asset-source-or-capacity') END;
END;
CREATE TRIGGER AssetEvents_NoUPDATE BEFORE UPDATE ON AssetEvents BEGIN SELECT RAISE(ABORT,'ledger:immutable-asset-history'); END;
CREATE TRIGGER AssetEvents_NoDELETE BEFORE DELETE ON AssetEvents BEGIN SELECT RAISE(ABORT,'ledger:immutable-asset-history'); END;
CREATE TRIGGER AssetEvents_Append BEFORE INSERT ON AssetEvents BEGIN
  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM Assets a WHERE a.Id=NEW.AssetId AND a.CompanyId=NEW.CompanyId AND NEW.Version=a.EventCount+1 AND a.EventCount=(SELECT count(*) FROM AssetEvents e WHERE e.AssetId=a.Id))
    OR NEW.PreviousHash<>coalesce((SELECT e.Sha256 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId ORDER BY e.Version DESC LIMIT 1),'')
    OR EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action=7)
    OR (NEW.Version=1 AND NEW.Action<>1) OR (NEW.Version>1 AND NEW.Action=1)
    THEN RAISE(ABORT,'ledger:asset-history-chain') END;
  SELECT CASE WHEN NEW.Action IN (2,3,5,7) AND EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action=5 AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    THEN RAISE(ABORT,'ledger:undo-asset-retirement-first') END;
  SELECT CASE WHEN NEW.Action=3 AND EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action=3 AND e.Date=NEW.Date AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    THEN RAISE(ABORT,'ledger:asset-month-already-linked') END;
  SELECT CASE WHEN NEW.Action IN (3,5) AND NEW.JournalId IS NOT NULL AND (
    EXISTS(SELECT 1 FROM AssetEvents e WHERE e.JournalId=NEW.JournalId AND e.Action IN (3,5) AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    OR NOT EXISTS(SELECT 1 FROM JournalEntries j WHERE j.Id=NEW.JournalId AND j.CompanyId=NEW.CompanyId AND j.BookingDate=NEW.Date AND j.IsPosted=1 AND j.ReversesEntryId IS NULL AND NOT EXISTS(SELECT 1 FROM JournalEntries s WHERE s.ReversesEntryId=j.Id))
    OR (SELECT count(*) FROM JournalLines l WHERE l.JournalEntryId=NEW.JournalId)<>2
    OR NOT EXISTS(SELECT 1 FROM JournalLines l JOIN Assets a ON a.Id=NEW.AssetId WHERE l.JournalEntryId=NEW.JournalId AND l.AccountId=a.AssetAccountId AND l.CreditCents=NEW.AmountCents AND l.DebitCents=0)
    OR NOT EXISTS(SELECT 1 FROM JournalLines l JOIN Assets a ON a.Id=NEW.AssetId JOIN Accounts c ON c.Id=l.AccountId WHERE l.JournalEntryId=NEW.JournalId AND l.AccountId=CASE WHEN NEW.Action=3 THEN a.ExpenseAccountId ELSE NEW.ContraAccountId END AND c.Type=4 AND c.IsActive=1 AND l.DebitCents=NEW.AmountCents AND l.CreditCents=0)
    ) THEN RAISE(ABORT,'ledger:asset-journal-link') END;
  SELECT CASE WHEN NEW.Action IN (4,6) AND NOT EXISTS(SELECT 1 FROM AssetEvents e WHERE e.Id=NEW.ReversesId AND e.AssetId=NEW.AssetId AND e.CompanyId=NEW.CompanyId AND e.Date=NEW.Date AND e.Action=CASE WHEN NEW.Action=4 THEN 3 ELSE 5 END AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    THEN RAISE(ABORT,'ledger:asset-undo') END;
  SELECT CASE WHEN NEW.Action=4 AND (EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action=5 AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    OR EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action=3 AND e.Date>NEW.Date AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id)))
    THEN RAISE(ABORT,'ledger:asset-undo-last-month-first') END;
  SELECT CASE WHEN NEW.Action=7 AND EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=NEW.AssetId AND e.Action IN (3,5) AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id))
    THEN RAISE(ABORT,'ledger:release-asset-links-first') END;
END;
CREATE TRIGGER AssetJournal_ReversalGuard BEFORE INSERT ON JournalEntries WHEN NEW.ReversesEntryId IS NOT NULL AND (
  EXISTS(SELECT 1 FROM Assets a WHERE a.AcquisitionJournalId=NEW.ReversesEntryId AND NOT EXISTS(SELECT 1 FROM AssetEvents e WHERE e.AssetId=a.Id AND e.Action=7))
  OR EXISTS(SELECT 1 FROM AssetEvents e WHERE e.JournalId=NEW.ReversesEntryId AND e.Action IN (3,5) AND NOT EXISTS(SELECT 1 FROM AssetEvents u WHERE u.ReversesId=e.Id)))
  BEGIN SELECT RAISE(ABORT,'ledger:undo-asset-link-first'); END;
CREATE TRIGGER AssetAccount_Type BEFORE UPDATE OF Type ON Accounts WHEN
  (NEW.Type<>0 AND EXISTS(SELECT 1 FROM Assets a WHERE a.AssetAccountId=OLD.Id)) OR
  (NEW.Type<>4 AND (EXISTS(SELECT 1 FROM Assets a WHERE a.ExpenseAccountId=OLD.Id) OR EXISTS(SELECT 1 FROM AssetEvents e WHERE e.ContraAccountId=OLD.Id)))
  BEGIN SELECT RAISE(ABORT,'ledger:asset-account-type'); END;
CREATE TRIGGER AssetAccount_NoPersonal BEFORE INSERT ON PersonalAccounts WHEN EXISTS(SELECT 1 FROM Assets a WHERE NEW.AccountId IN (a.AssetAccountId,a.ExpenseAccountId)) OR EXISTS(SELECT 1 FROM AssetEvents e WHERE e.ContraAccountId=NEW.AccountId)
  BEGIN SELECT RAISE(ABORT,'ledger:asset-not-personal-account'); END;
""",false);
        }
    }
}
