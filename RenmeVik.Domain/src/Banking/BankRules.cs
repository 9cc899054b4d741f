/*
 * Validates matching a bank movement to a journal entry's bank side. ValidateMatch checks formats,
 * the account and the journal, filters history through Active, then compares summed matches
 * against the movement and against the journal's available amount, which it returns.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Invoices;
namespace RenmeVik.Domain.Banking;
public static class BankRules
{
 /// <summary>
 /// Throws when null, too long, containing control characters, or blank while required; empty text
 /// passes when not required.
 /// </summary>
 public static void Text(string text,int maximum,bool required=true){if(text is null||text.Length>maximum||required&&string.IsNullOrWhiteSpace(text)||text.Any(char.IsControl))throw new DomainValidationException($"Bankdaten: {(required?1:0)} bis {maximum} Zeichen ohne Steuerzeichen erforderlich.");}
 public static void Money(decimal amount){if(amount<=0||amount>92233720368547758.07m||decimal.Round(amount,2)!=amount)throw new DomainValidationException("Positiver centgenauer Betrag im INTEGER-Centbereich erforderlich.");}
 /// <summary>
 /// Keeps non-undo matches that no undo reverses; for history A, U reversing A, B it returns only
 /// B.
 /// </summary>
 public static IReadOnlyList<BankMatch> Active(IReadOnlyList<BankMatch> history)=>[.. history.Where(x=>!x.Undo&&!history.Any(u=>u.Undo&&u.ReversesId==x.Id))];
 public static decimal ValidateMatch(Guid company,Guid movementId,BankMovement movement,Account bank,InvoiceJournal journal,decimal amount,string note,IReadOnlyList<BankMatch> history,IReadOnlyList<InvoiceEvent> payments,Guid? existingPayment)
 {
  movement.Validate();Money(amount);Text(note,1000);
  if(bank.CompanyId!=company||bank.Type!=AccountType.Asset||!bank.IsActive)throw new DomainValidationException("Aktives Bank-Aktivkonto desselben Mandanten erforderlich.");
  InvoiceRules.RequireJournal(company,journal);if(journal.Date!=movement.BookingDate)throw new DomainValidationException("Journal- und Bankbuchungsdatum müssen übereinstimmen.");
  var active=Active(history);
  // Example: a movement of -300 with 200 already matched rejects an amount of 150, since 350
  // exceeds 300.
  if(amount+active.Where(x=>x.MovementId==movementId).Sum(x=>x.Amount)>Math.Abs(movement.Amount))throw new DomainValidationException("Zuordnung überschreitet den noch freien Bankumsatz.");
  // Existing counts payments on this journal and account that no active match holds, leaving out
  // the selected payment.
  decimal available=InvoiceRules.Side(journal,bank.Id,movement.Amount>0),existing=payments.Where(x=>x.Action==InvoiceAction.Payment&&x.JournalEntryId==journal.Id&&x.CashAccountId==bank.Id&&!active.Any(b=>b.PaymentId==x.Id)&&x.Id!=existingPayment).Sum(x=>x.Amount);
  // Example: available 500, matched 200, existing 100 and amount 250 give 550, which throws.
  if(amount+active.Where(x=>x.JournalId==journal.Id&&x.AccountId==bank.Id).Sum(x=>x.Amount)+existing>available)throw new DomainValidationException("Bankseite der Journalbuchung ist zu klein oder bereits verwendet. Vorhandene OP-Zahlung ausdrücklich auswählen.");
  // A selected payment must match the journal, account and amount exactly and must not already be
  // matched.
  if(existingPayment is Guid payment&&(!payments.Any(x=>x.Id==payment&&x.Action==InvoiceAction.Payment&&x.JournalEntryId==journal.Id&&x.CashAccountId==bank.Id&&x.Amount==amount)||active.Any(x=>x.PaymentId==payment)))throw new DomainValidationException("Bestehende OP-Zahlung passt nicht exakt oder ist bereits abgeglichen.");
  return available;
 }
}
