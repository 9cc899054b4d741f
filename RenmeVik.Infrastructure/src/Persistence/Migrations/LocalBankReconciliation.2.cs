/*
 * Installs SQLite triggers that make imported bank data append-only and enforce the rules for
 * matching bank entries to posted journal entries and invoice payments. An import binds one
 * active, non-personal ledger account of type 0 to one external account per company, and each
 * entry must agree with its import. Matches are only ever appended and are withdrawn by undo rows.
 * Their amounts are capped by the bank entry and by the journal's lines on that account. Payments,
 * journal reversals and invoice registration are blocked while a match they depend on is still in
 * force.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace RenmeVik.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(LedgerDbContext))]
[Migration("20261022161643_LocalBankReconciliation")]
public partial class LocalBankReconciliation : Migration
{
 /// <summary>
 /// Each trigger runs BEFORE the write and calls RAISE(ABORT, code), which in SQLite cancels the
 /// offending statement and undoes its changes; the 'ledger:' code names the rule that failed.
 /// Capacity is checked from both sides. A match is limited by its bank entry, and together with
 /// unmatched payments by the journal's lines on the account, debit or credit chosen by the entry's
 /// sign. A new payment is limited likewise, with the side chosen by the invoice's Kind and Nature.
 /// Reversing a matched payment or journal entry, or registering an invoice on a matched journal,
 /// aborts until the match is undone.
 /// </summary>
 static void InstallBankGuards(MigrationBuilder m)
 {
  // BankImports and BankMatches get both a no-update and a no-delete trigger, while BankEntries
  // gets only the no-delete one in this loop, because its rows must stay updatable for the event
  // counter.
  foreach (var c in new[] { "BankImports", "BankEntries", "BankMatches" })
  {
   // BankEntries is skipped because the script below creates a trigger with the same name,
   // BankEntries_NoUPDATE, that allows only the counter change; creating both would fail on the
   // duplicate name.
   if (c != "BankEntries") m.Sql($"CREATE TRIGGER {c}_NoUPDATE BEFORE UPDATE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-bank'); END;");
   // Rows in all three tables are never deleted; a match is withdrawn by appending an Undo row
   // that names the original in ReversesId.
   m.Sql($"CREATE TRIGGER {c}_NoDELETE BEFORE DELETE ON {c} BEGIN SELECT RAISE(ABORT,'ledger:immutable-bank'); END;");
  }
  // The BankEntries update guard and BankMatch_Append fix an order: each match is inserted while
  // EventCount equals the entry's match count, and the entry is then set to exactly that count
  // plus one. For example, with EventCount 2 and two matches, inserting a third and then setting
  // EventCount to 3 passes, because three rows now exist. A match counts only while no undo row
  // names it in ReversesId, and capacity sums only those rows. So an entry of -5000 cents with
  // 3000 already matched rejects a further 2500 match (5500 > 5000).
  m.Sql(@"CREATE TRIGGER BankEntries_NoUPDATE BEFORE UPDATE ON BankEntries BEGIN
  SELECT CASE WHEN NEW.Id<>OLD.Id OR NEW.CompanyId<>OLD.CompanyId OR NEW.AccountId<>OLD.AccountId OR NEW.ImportId<>OLD.ImportId OR NEW.Position<>OLD.Position
    OR NEW.ExternalAccount<>OLD.ExternalAccount OR NEW.Reference<>OLD.Reference OR NEW.BookingDate<>OLD.BookingDate OR NEW.ValueDate<>OLD.ValueDate OR NEW.AmountCents<>OLD.AmountCents
    OR NEW.Name<>OLD.Name OR NEW.CounterAccount<>OLD.CounterAccount OR NEW.Purpose<>OLD.Purpose OR NEW.EndToEnd<>OLD.EndToEnd OR NEW.Reversal<>OLD.Reversal
    OR NEW.EventCount<>OLD.EventCount+1 OR NEW.EventCount<>(SELECT count(*) FROM BankMatches b WHERE b.EntryId=OLD.Id)
    THEN RAISE(ABORT,'ledger:immutable-bank-or-event-count') END;
END;
CREATE TRIGGER BankImport_Binding BEFORE INSERT ON BankImports BEGIN
  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM Accounts a WHERE a.Id=NEW.AccountId AND a.CompanyId=NEW.CompanyId AND a.Type=0 AND a.IsActive=1)
    OR EXISTS(SELECT 1 FROM PersonalAccounts p WHERE p.AccountId=NEW.AccountId)
    OR EXISTS(SELECT 1 FROM BankImports b WHERE b.CompanyId=NEW.CompanyId AND ((b.AccountId=NEW.AccountId AND b.ExternalAccount<>NEW.ExternalAccount) OR (b.ExternalAccount=NEW.ExternalAccount AND b.AccountId<>NEW.AccountId)))
    THEN RAISE(ABORT,'ledger:bank-binding') END;
END;
CREATE TRIGGER BankEntry_Source BEFORE INSERT ON BankEntries BEGIN
  SELECT CASE WHEN NEW.EventCount<>0 OR NOT EXISTS(SELECT 1 FROM BankImports b WHERE b.Id=NEW.ImportId AND b.CompanyId=NEW.CompanyId AND b.AccountId=NEW.AccountId AND b.ExternalAccount=NEW.ExternalAccount)
    THEN RAISE(ABORT,'ledger:bank-source') END;
END;
CREATE TRIGGER BankAccount_Type BEFORE UPDATE OF Type ON Accounts WHEN NEW.Type<>0 AND EXISTS(SELECT 1 FROM BankImports b WHERE b.AccountId=OLD.Id)
  BEGIN SELECT RAISE(ABORT,'ledger:bank-account-type'); END;
CREATE TRIGGER BankAccount_NoPersonal BEFORE INSERT ON PersonalAccounts WHEN EXISTS(SELECT 1 FROM BankImports b WHERE b.AccountId=NEW.AccountId)
  BEGIN SELECT RAISE(ABORT,'ledger:bank-personal-account'); END;
CREATE TRIGGER BankMatch_Append BEFORE INSERT ON BankMatches BEGIN
  SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM BankEntries e WHERE e.Id=NEW.EntryId AND e.CompanyId=NEW.CompanyId AND e.AccountId=NEW.AccountId AND NEW.Date>=e.BookingDate AND e.EventCount=(SELECT count(*) FROM BankMatches b WHERE b.EntryId=NEW.EntryId))
    OR EXISTS(SELECT 1 FROM BankMatches h WHERE h.EntryId=NEW.EntryId AND h.Date>NEW.Date)
    THEN RAISE(ABORT,'ledger:bank-entry-date') END;
  SELECT CASE WHEN NEW.Undo=1 AND NOT EXISTS(SELECT 1 FROM BankMatches b WHERE b.Id=NEW.ReversesId AND b.EntryId=NEW.EntryId AND b.CompanyId=NEW.CompanyId AND b.Undo=0)
    THEN RAISE(ABORT,'ledger:bank-undo') END;
  SELECT CASE WHEN NEW.Undo=0 AND (
    NOT EXISTS(SELECT 1 FROM JournalEntries j JOIN BankEntries e ON e.Id=NEW.EntryId WHERE j.Id=NEW.JournalId AND j.CompanyId=NEW.CompanyId AND j.IsPosted=1 AND j.ReversesEntryId IS NULL AND j.BookingDate=e.BookingDate)
    OR EXISTS(SELECT 1 FROM JournalEntries j WHERE j.ReversesEntryId=NEW.JournalId)
    OR NEW.AmountCents+coalesce((SELECT sum(b.AmountCents) FROM BankMatches b WHERE b.EntryId=NEW.EntryId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id)),0)>(SELECT abs(AmountCents) FROM BankEntries WHERE Id=NEW.EntryId)
    OR (NEW.PaymentId IS NOT NULL AND (NOT EXISTS(SELECT 1 FROM InvoiceEvents p WHERE p.Id=NEW.PaymentId AND p.CompanyId=NEW.CompanyId AND p.Action=2 AND p.CashAccountId=NEW.AccountId AND p.JournalEntryId=NEW.JournalId AND p.AmountCents=NEW.AmountCents AND NOT EXISTS(SELECT 1 FROM InvoiceEvents u WHERE u.ReversesEventId=p.Id))
      OR EXISTS(SELECT 1 FROM BankMatches b WHERE b.PaymentId=NEW.PaymentId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id))))
    ) THEN RAISE(ABORT,'ledger:bank-capacity-or-payment') END;
END;
CREATE TRIGGER BankPayment_UndoGuard BEFORE INSERT ON InvoiceEvents WHEN NEW.Action=5 AND EXISTS(
  SELECT 1 FROM BankMatches b WHERE b.PaymentId=NEW.ReversesEventId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id))
  BEGIN SELECT RAISE(ABORT,'ledger:undo-bank-match-first'); END;
CREATE TRIGGER BankInvoice_RegisterGuard BEFORE INSERT ON Invoices WHEN EXISTS(
  SELECT 1 FROM BankMatches b WHERE b.JournalId=NEW.JournalEntryId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id))
  BEGIN SELECT RAISE(ABORT,'ledger:journal-already-bank-matched'); END;
CREATE TRIGGER BankMatch_JournalCapacity BEFORE INSERT ON BankMatches WHEN NEW.Undo=0 BEGIN
  SELECT CASE WHEN NEW.AmountCents
    +coalesce((SELECT sum(b.AmountCents) FROM BankMatches b WHERE b.JournalId=NEW.JournalId AND b.AccountId=NEW.AccountId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id)),0)
    +coalesce((SELECT sum(p.AmountCents) FROM InvoiceEvents p WHERE p.JournalEntryId=NEW.JournalId AND p.CashAccountId=NEW.AccountId AND p.Action=2 AND p.Id<>coalesce(NEW.PaymentId,'') AND NOT EXISTS(SELECT 1 FROM InvoiceEvents u WHERE u.ReversesEventId=p.Id)
      AND NOT EXISTS(SELECT 1 FROM BankMatches b WHERE b.PaymentId=p.Id AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id))),0)
    >coalesce((SELECT sum(CASE WHEN e.AmountCents>0 THEN l.DebitCents ELSE l.CreditCents END) FROM JournalLines l JOIN BankEntries e ON e.Id=NEW.EntryId WHERE l.JournalEntryId=NEW.JournalId AND l.AccountId=NEW.AccountId),0)
    THEN RAISE(ABORT,'ledger:bank-journal-capacity') END;
END;
CREATE TRIGGER BankJournal_ReversalGuard BEFORE INSERT ON JournalEntries WHEN NEW.ReversesEntryId IS NOT NULL AND EXISTS(
  SELECT 1 FROM BankMatches b WHERE b.JournalId=NEW.ReversesEntryId AND b.Undo=0 AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id))
  BEGIN SELECT RAISE(ABORT,'ledger:undo-bank-match-first'); END;
CREATE TRIGGER BankPayment_Capacity BEFORE INSERT ON InvoiceEvents WHEN NEW.Action=2 BEGIN
  SELECT CASE WHEN NEW.AmountCents
    +coalesce((SELECT sum(p.AmountCents) FROM InvoiceEvents p WHERE p.JournalEntryId=NEW.JournalEntryId AND p.CashAccountId=NEW.CashAccountId AND p.Action=2 AND NOT EXISTS(SELECT 1 FROM InvoiceEvents u WHERE u.ReversesEventId=p.Id)),0)
    +coalesce((SELECT sum(b.AmountCents) FROM BankMatches b WHERE b.JournalId=NEW.JournalEntryId AND b.AccountId=NEW.CashAccountId AND b.Undo=0 AND b.PaymentId IS NULL AND NOT EXISTS(SELECT 1 FROM BankMatches u WHERE u.ReversesId=b.Id)),0)
    >coalesce((SELECT sum(CASE WHEN (i.Kind=1 AND i.Nature=1) OR (i.Kind=2 AND i.Nature=2) THEN l.DebitCents ELSE l.CreditCents END) FROM JournalLines l JOIN Invoices i ON i.Id=NEW.InvoiceId WHERE l.JournalEntryId=NEW.JournalEntryId AND l.AccountId=NEW.CashAccountId),0)
    THEN RAISE(ABORT,'ledger:bank-payment-capacity') END;
END;");
 }
}
