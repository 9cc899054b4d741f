/*
 * Picks which invoice events count as the basis for one journal's payments in a year. If an
 * allocation is later undone, the earlier year-end state is used unless a current review chooses
 * the corrected state. The review stays valid only while the SHA-256 fingerprint of the affected
 * invoices' events matches.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Application.Business;

public static class EuerHistory
{
 public static IReadOnlyList<InvoiceEvent> Basis(
  BusinessCatalog data,Guid journal,int year,DateOnly paymentDate,out String unresolved)
 {
  var yearEnd=new DateOnly(year,12,31);
  // A payment dated after year end pushes the cutoff forward, so allocations up to the payment
  // date still count.
  var cutoff=paymentDate>yearEnd?paymentDate:yearEnd;
  var active=InvoiceRules.Active(data.Invoices.Events,cutoff);
  var related=active.Where(x=>x.JournalEntryId==journal&&InvoiceRules.IsAllocation(x.Action)).Select(x=>x.InvoiceId).ToHashSet();
  var ids=active.Where(x=>related.Contains(x.InvoiceId)&&InvoiceRules.IsAllocation(x.Action)).Select(x=>x.Id).ToHashSet();
  unresolved=null;
  // This is the earliest undo, by sequence, that is dated after the cutoff and reverses an
  // allocation on the same invoices.
  var firstLaterUndo=data.Invoices.Events.Where(
   x=>x.Action==InvoiceAction.Undo&&x.Date>cutoff&&
   x.ReversesEventId is{}r&&ids.Contains(r)).OrderBy(x=>x.Sequence).FirstOrDefault();
  if(firstLaterUndo is null)return active;

  // Replaying only the events sequenced before that undo leaves out the undo itself and everything
  // after it.
  var before=InvoiceRules.Active(
   data.Invoices.Events.Where(x=>x.Sequence<firstLaterUndo.Sequence).ToArray(),cutoff);
  var review=data.Latest<EuerPaymentReview>("euer-payment-review")
   .SingleOrDefault(x=>x.JournalId==journal&&x.Year==year);
  // A fingerprint that differs means these invoices' events changed after the review, so the
  // decision must be made again.
  if(review is null||review.Fingerprint!=Fingerprint(data,journal))
   unresolved="Spätere Aufhebung einer Zahlungszuordnung: Jahresstand oder " +
    "berichtigte Zuordnung ausdrücklich entscheiden und nachweisen.";
  // The year-end state stays the default. Only a current review with KeepYearEnd false switches to
  // all events with no date limit.
  if(review is null||review.KeepYearEnd||unresolved is not null)return before;
  return InvoiceRules.Active(data.Invoices.Events,DateOnly.MaxValue);
 }

 public static string Fingerprint(BusinessCatalog data,Guid journal)
 {
  var related=data.Invoices.Events.Where(x=>x.JournalEntryId==journal).ToArray();
  var ids=related.Select(x=>x.InvoiceId).ToHashSet();
  // Events are ordered by sequence so that the same history always gives the same hash.
  var payload=JsonSerializer.SerializeToUtf8Bytes(
   data.Invoices.Events.Where(x=>ids.Contains(x.InvoiceId)).OrderBy(x=>x.Sequence));
  return Convert.ToHexString(SHA256.HashData(payload));
 }
}
