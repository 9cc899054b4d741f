/*
 * Validates dunning settings, blocks and a single dunning request before a preview is produced.
 * Preview runs its checks in a fixed order: settings, request fields, stage template lookup,
 * invoice eligibility through Exclusion, recipient address data and finally the remaining amount.
 * Exclusion returns a German reason when the item may not be dunned and an empty string when it
 * may, and Preview turns any non-empty reason into a DomainValidationException. Text is the shared
 * string check used by Settings, Block and Preview.
 */
namespace RenmeVik.Domain.Dunning;
public sealed record DunningInput(Guid CompanyId,string CompanyName,int SettingsVersion,DunningSettings Settings,DunningItem Item,DunningRequest Request,bool RepeatedStage);
public static class DunningRules
{
 /// <summary>
 /// Null always fails, even when optional is set; optional only permits empty or whitespace.
 /// Multiline allows tab, LF and CR but no other control characters. Length is counted in UTF-16
 /// chars.
 /// </summary>
 public static void Text(string? value,int max=1000,bool optional=false,bool multiline=false){if(value is null||(!optional&&string.IsNullOrWhiteSpace(value))||value.Length>max||value.Any(c=>char.IsControl(c)&&(!multiline||(c!='\t'&&c!='\n'&&c!='\r'))))throw new DomainValidationException($"Text benötigt {(optional?0:1)} bis {max} Zeichen ohne unzulässige Steuerzeichen.");}
 /// <summary>
 /// Stage minimum overdue days are 1, 7 and 14.
 /// </summary>
 public static DunningSettings Defaults(string sender)=>new(sender,"","","",[new(1,"Zahlungserinnerung","Zu der unten aufgeführten Rechnung ist nach unserem erfassten Zahlungsstand noch ein Betrag offen. Bitte prüfen Sie die Angaben und begleichen Sie den offenen Betrag bis zum genannten Datum.",1),new(2,"Mahnung","Bitte begleichen Sie den unten ausgewiesenen offenen Rechnungsbetrag bis zum genannten Datum. Bei Rückfragen oder abweichendem Zahlungsstand setzen Sie sich bitte mit uns in Verbindung.",7),new(3,"Erneute Mahnung","Wir bitten erneut um Ausgleich des unten ausgewiesenen offenen Rechnungsbetrags bis zum genannten Datum. Bitte teilen Sie uns einen abweichenden Zahlungsstand mit.",14)],"",null);
 public static void Settings(DunningSettings s)
 {
  Text(s.Sender,240);Text(s.Address,1000,false,true);Text(s.Contact,1000,true,true);Text(s.PaymentInstructions,2000,false,true);Text(s.Note,1000);
  // The VAT id must already be in the form VatIdentity.Normalize returns.
  if(s.VatId!=RenmeVik.Domain.Partners.VatIdentity.Normalize(s.VatId))throw new DomainValidationException("USt-IdNr. ohne äußere Leerzeichen eingeben oder leer lassen.");
  // Sorting the stages and comparing them with 1, 2, 3 makes each stage appear exactly once, which
  // lets Preview use SingleOrDefault safely.
  if(s.Templates is null||s.Templates.Count!=3||!s.Templates.Select(x=>x.Stage).Order().SequenceEqual([1,2,3]))throw new DomainValidationException("Genau drei eindeutige lokale Mahnstufen erforderlich.");
  foreach(var t in s.Templates){Text(t.Title,160);Text(t.Body,4000,false,true);if(t.MinimumOverdueDays<1||t.MinimumOverdueDays>3650)throw new DomainValidationException("Mindestüberfälligkeit 1–3650 Tage eingeben.");}
 }
 /// <summary>
 /// A released block, where Blocked is false, must have no end date.
 /// </summary>
 public static void Block(DunningBlock b){Text(b.Note);if(b.PartnerId==Guid.Empty||b.InvoiceId==Guid.Empty||b.Until==default(DateOnly)||(!b.Blocked&&b.Until is not null))throw new DomainValidationException("Gültigen Kunden-/Rechnungsbezug und bei Freigabe kein Sperrende angeben.");}
 /// <summary>
 /// Only the last entry in list order for each partner and invoice pair counts, so a later release
 /// overrides an earlier block. A null InvoiceId covers every invoice of the partner, and the end
 /// date is inclusive.
 /// </summary>
 public static bool IsBlocked(DunningItem item,DateOnly date,IReadOnlyList<DunningBlock> blocks)=>blocks.GroupBy(x=>(x.PartnerId,x.InvoiceId)).Select(g=>g.Last()).Any(b=>b.PartnerId==item.PartnerId&&(b.InvoiceId is null||b.InvoiceId==item.InvoiceId)&&b.Blocked&&(b.Until is null||b.Until>=date));
 public static string Exclusion(DunningItem i,DateOnly date,DunningTemplate template,IReadOnlyList<DunningBlock> blocks)
 {
  if(i.Voided||i.NotYetBooked||i.JournalReversed)return "Rechnung aufgehoben, noch nicht wirksam oder Journal storniert.";
  if(!i.ActivePartner||!i.ActiveAccount)return "Kunde oder Personenkonto ist nicht aktiv.";
  if(i.Remaining<=0)return "Rechnung ist ausgeglichen.";
  if(i.LaterChanges)return "OP-Änderungen nach dem Stichtag bekannt. Aktuellen Stichtag und OP prüfen.";
  if(i.UnallocatedCredits>0)return "Unverrechnete Rechnungskorrekturen/Guthaben des Kunden zuerst im OP abstimmen.";
  if(IsBlocked(i,date,blocks))return "Aktive Kunden- oder Rechnungsmahnsperre.";
  // Day difference between the document date and the due date: six days overdue against a stage
  // minimum of 7 is excluded, while seven days passes.
  if(date.DayNumber-i.DueDate.DayNumber<template.MinimumOverdueDays)return "Fälligkeit/Mindestüberfälligkeit der gewählten Stufe noch nicht erreicht.";
  return "";
 }
 public static void Preview(DunningInput input,IReadOnlyList<DunningBlock> blocks)
 {
  // The deadline must fall strictly after the document date, and the request must name the same
  // invoice as the item.
  Settings(input.Settings);var r=input.Request;Text(r.Note);if(r.Id==Guid.Empty||r.InvoiceId!=input.Item.InvoiceId||input.Item.CompanyId!=input.CompanyId||r.Date==default||r.Deadline<=r.Date||input.SettingsVersion<1)throw new DomainValidationException("Gültige Rechnung, Dokumentdatum und spätere ausdrücklich festgelegte Zahlungsfrist erforderlich.");
  // Missing stages cannot occur twice here, because Settings has already enforced unique stages 1
  // to 3.
  var template=input.Settings.Templates.SingleOrDefault(x=>x.Stage==r.Stage)??throw new DomainValidationException("Lokale Mahnstufe wählen.");
  var reason=Exclusion(input.Item,r.Date,template,blocks);if(reason.Length>0)throw new DomainValidationException(reason);
  var recipient=input.Item.Recipient;
  // The recipient must be the item's own active customer of the same company, with a non-blank
  // street and city.
  if(recipient.PartnerId!=input.Item.PartnerId||recipient.CompanyId!=input.CompanyId||recipient.Role!=RenmeVik.Domain.Partners.PartnerRole.Customer||!recipient.IsActive||recipient.Version<1||string.IsNullOrWhiteSpace(recipient.Profile.Street)||string.IsNullOrWhiteSpace(recipient.Profile.City))throw new DomainValidationException("Aktiven Kunden mit geprüfter Straße und Ort unter Kunden/Lieferanten vervollständigen.");
  // The returned value is not used, so the call matters only for any exception it raises on the
  // remaining amount.
  RenmeVik.Domain.Invoices.InvoiceText.Money(input.Item.Remaining,true);
 }
}
