/*
 * Base window for ledger forms. SaveAndCloseAsync runs a save delegate while the pane is disabled
 * and closing is blocked, then closes the window with the result. The static helpers turn date and
 * amount text into validated values or throw DomainValidationException.
 */
using Avalonia.Controls;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public class LedgerOperationWindow:Window
{
 bool saving;
 public LedgerOperationWindow()
 {
  // Cancelling Closing while a save runs keeps the window open until the delegate finishes.
  Closing+=(_,e)=>e.Cancel=saving;
 }
 protected async Task SaveAndCloseAsync<T>(Control pane,TextBlock status,Func<Task<T>>save)
 {
  if (saving)
   return;
  saving=true;
  pane.IsEnabled=false;
  status.Text="Wird gespeichert …";
  status.IsVisible=true;
  try
  {
   var result=await save();
   // Cleared before Close, otherwise the Closing handler would cancel this close.
   saving=false;
   Close(result);
  }
  catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
  {
   status.Text=LocalStorageErrors.Describe(exception);
  }
  finally
  {
   saving=false;
   pane.IsEnabled=true;
  }
 }

 internal static DateOnly RequiredDate(string text,string field)
 {
  if (!MainWindow.TryReadDate(text,out var date)||date==default)
   throw new DomainValidationException($"{field} bitte im Format TT.MM.JJJJ eingeben.");
  return date;
 }

 internal static DateOnly? OptionalDate(string text,string field)
  =>string.IsNullOrWhiteSpace(text)?null:RequiredDate(text,field);

 internal static decimal RequiredAmount(string text)
 {
  if (string.IsNullOrWhiteSpace(text))
   throw new DomainValidationException("Bitte einen EUR-Betrag mit Dezimalkomma eingeben.");
  var amount=BookingSplitWindow.ReadAmount(text);
  // Rejects fractions of a cent: 12.345 rounds to 12.34, which differs, so it throws.
  if (decimal.Round(amount,2)!=amount)
   throw new DomainValidationException("Bitte einen centgenauen EUR-Betrag eingeben.");
  return amount;
 }
}

internal sealed record FormChoice<T>(T Value,string Label)
{
 public override string ToString()=>Label;
}
