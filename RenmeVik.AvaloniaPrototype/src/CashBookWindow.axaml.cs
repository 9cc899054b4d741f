/*
 * Runs the day-end close of a cash account. The user picks a cash account and a day, and Prepare
 * builds the expected end-of-day balance and a running cash-book table off the UI thread. Complete
 * then saves the counted amount, a count protocol and a reason as a CashClose, after a
 * confirmation dialog, and reloads the history. The prepared book is shared state: Change clears
 * it through Invalidate, which also disables the journal and complete buttons. Actions go through
 * RunAsync, whose busy flag blocks re-entry and closing the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Globalization;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;
namespace RenmeVik.AvaloniaPrototype;
public partial class CashBookWindow:Window{BusinessService service=null!;BusinessCatalog catalog=null!;CompanyInfo company=null!;CashBook? book;bool busy;
/// <summary>
/// The |= keeps a cancellation already set by another Closing handler and adds one while an
/// operation runs.
/// </summary>
public CashBookWindow(){InitializeComponent();Closing+=(_,args)=>args.Cancel|=busy;}
/// <summary>
/// Only accounts whose Id appears in the finance cash-account list are offered, sorted ordinally by
/// number, so "1000" comes before "200". A single match is preselected, and the day defaults to
/// today.
/// </summary>
internal CashBookWindow(BusinessService service,CompanyInfo company,BusinessCatalog catalog):this(){this.service=service;this.company=company;var accounts=catalog.Invoices.Accounts.Where(account=>catalog.Finance.CashAccounts.Contains(account.Id)).OrderBy(account=>account.Number,StringComparer.Ordinal).Select(account=>new FormChoice<Account>(account,$"{account.Number} · {account.Name}")).ToArray();Accounts.ItemsSource=accounts;Accounts.SelectedIndex=accounts.Length==1?0:-1;Day.Text=DateTime.Today.ToString("dd.MM.yyyy",Program.German);Fill(catalog);}
/// <summary>
/// Replaces the current catalog and lists the latest closes newest first. The close passed as
/// select is reselected, otherwise the newest one is. The names lookup throws if a close names an
/// account missing from the catalog.
/// </summary>
void Fill(BusinessCatalog snapshot,Guid? select=null){catalog=snapshot;var names=snapshot.Invoices.Accounts.ToDictionary(account=>account.Id,account=>account.Number);var entries=snapshot.Latest<CashClose>("cash-close").OrderByDescending(row=>row.Date).Select(entry=>new FormChoice<CashClose>(entry,$"{entry.Date:dd.MM.yyyy} · {names[entry.AccountId]} · {entry.Counted:N2} EUR · Differenz {entry.Difference:N2} EUR")).ToArray();History.ItemsSource=entries;History.SelectedItem=entries.FirstOrDefault(row=>row.Value.Id==select)??entries.FirstOrDefault();}
void Change(object? sender,RoutedEventArgs args)=>Invalidate();
/// <summary>
/// Controls are null-checked because this can run before they all exist. Unchecking Reviewed forces
/// a fresh confirmation for each new book.
/// </summary>
void Invalidate(){book=null;if(Expected is null||Reviewed is null||JournalButton is null||CompleteButton is null)return;Expected.Text=null;Reviewed.IsChecked=JournalButton.IsEnabled=CompleteButton.IsEnabled=false;}
/// <summary>
/// Invalidate runs first, so a failed preparation leaves no stale book behind.
/// </summary>
async void Prepare(object? sender,RoutedEventArgs args){await RunAsync(async(current,data,selected)=>{Invalidate();if(Accounts.SelectedItem is not FormChoice<Account> account)throw new DomainValidationException("Zuerst ein betriebliches Konto als Kasse festlegen und auswählen.");var date=LedgerOperationWindow.RequiredDate(Day.Text,"Kassentag");var prepared=await Task.Run(()=>PrepareBook(data,selected.Name,account.Value,date));book=prepared;Expected.Text=$"Buchbestand am Tagesende {prepared.Expected:N2} EUR · {prepared.Revision} Kassenbuchungen";});}
/// <summary>
/// Only posted entries up to the day are used, ordered by date then Id, and only their lines on
/// this account. Debits count as receipts and credits as expenses. For example, +100 then −30 gives
/// balances of 100 and 70. This running balance is computed separately from the snapshot's expected
/// value.
/// </summary>
static CashBook PrepareBook(BusinessCatalog data,string companyName,Account account,DateOnly date){var snapshot=SqliteBusinessStore.CashSnapshot(data,account.Id,date);var rows=new List<IReadOnlyList<object>>();decimal balance=0;foreach(var by in data.Invoices.Journal.Where(row=>row.Journal.Posted&&row.Journal.Date<=date).OrderBy(row=>row.Journal.Date).ThenBy(row=>row.Journal.Id)){var lines=by.Journal.Lines.Where(line=>line.AccountId==account.Id).ToArray();if(lines.Length==0)continue;decimal debit=lines.Sum(line=>line.Debit),credit=lines.Sum(line=>line.Credit);balance+=debit-credit;rows.Add(new object[]{by.Journal.Date,by.DocumentNumber,by.Description,debit,credit,balance});}
var table=new ExportTable("Kassenbuch",companyName,$"Konto {account.Number} · bis {date:dd.MM.yyyy} · EUR · Tagesendbestand {snapshot.Item1:N2} EUR",["Datum","Beleg","Buchungstext","Einnahme","Ausgabe","Buchbestand"],rows);return new CashBook(account,date,snapshot.Item1,snapshot.Item2,snapshot.Item3,table);}
async void ShowJournal(object? sender,RoutedEventArgs args){await RunAsync(async(_,_,_)=>{if(book is not null)await new ReportOutputWindow(book.Table,"Kassenbuch").ShowDialog(this);});}
/// <summary>
/// The book is copied first so the saved close keeps the prepared values even if Change clears the
/// field during the dialog. The count protocol is parsed before confirming, so format errors stop
/// early. The shown difference is counted minus expected, e.g. 98.50 − 100.00 = −1.50.
/// </summary>
async void Complete(object? sender,RoutedEventArgs args){await RunAsync(async(current,data,_)=>{var prepared=book;if(prepared is null)return;if(Reviewed.IsChecked!=true)throw new DomainValidationException("Kassenbestand, Zählung und Abschluss ausdrücklich prüfen.");decimal counted=LedgerOperationWindow.RequiredAmount(Counted.Text!);var counts=(CountProtocol.Text??"").Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(ParseCount).ToArray();var reason=Reason.Text?.Trim()??"";var confirmed=await new ConfirmActionWindow("Kassentag abschließen",$"{prepared.Account.Number} · {prepared.Date:dd.MM.yyyy}\nBuchbestand {prepared.Expected:N2} EUR · gezählt {counted:N2} EUR · Differenz {counted-prepared.Expected:N2} EUR\nKassenbuchungen bis zu diesem Tag werden gesperrt.","Abschließen").ShowDialog<bool>(this);if(!confirmed)return;var close=new CashClose(Guid.NewGuid(),prepared.Account.Id,prepared.Date,counted,prepared.Expected,reason,counts,prepared.Revision,prepared.Hash,"",DateTimeOffset.UtcNow);await Task.Run(()=>current.CloseCashAsync(data,close));Invalidate();Fill(await Task.Run(()=>current.LoadAsync(data.CompanyId)),close.Id);Pages.SelectedItem=HistoryTab;Status.Text="Kassentag abgeschlossen und Zählstand gespeichert.";});}
/// <summary>
/// Each item must be denomination=quantity. NumberStyles.None limits the quantity to plain digits,
/// so "0,50=4" gives quantity 4, while a sign or separator in the quantity is rejected.
/// </summary>
static CashCount ParseCount(string item){var parts=item.Split('=',StringSplitOptions.TrimEntries);if(parts.Length!=2||!int.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out int quantity))throw new DomainValidationException("Zählprotokoll z. B. als 50=2; 20=3; 0,50=4 eingeben.");return new(LedgerOperationWindow.RequiredAmount(parts[0]),quantity);}
/// <summary>
/// Builds a one-row receipt for the selected close, with the timestamp in round-trip "O" format.
/// Single throws unless exactly one account matches.
/// </summary>
async void Receipt(object? sender,RoutedEventArgs args){await RunAsync(async(_,data,selected)=>{if(History.SelectedItem is not FormChoice<CashClose> selection)return;var row=selection.Value;var number=data.Invoices.Accounts.Single(account=>account.Id==row.AccountId).Number;var text=$"{row.Date:dd.MM.yyyy} · Konto {number} · {row.Actor} · {row.Timestamp:O}\n{row.Reason}\nZählung {string.Join(", ",row.Counts.Select(count=>$"{count.Denomination:N2} EUR × {count.Quantity}"))}\nJournal SHA-256 {row.JournalHash}";await new ReportOutputWindow(new ExportTable("Kassen-Tagesabschluss",selected.Name,text,["Buchbestand","Gezählt","Differenz"],[[row.Expected,row.Counted,row.Difference]]),$"Kassenabschluss-{row.Date:yyyy-MM-dd}").ShowDialog(this);});}
/// <summary>
/// Returns silently when busy or when the fields were never set by the service constructor. Only
/// errors that LocalStorageErrors expects are shown in Status. Afterwards, both buttons are enabled
/// only if a book exists.
/// </summary>
async Task RunAsync(Func<BusinessService,BusinessCatalog,CompanyInfo,Task> action){if(busy||service is null||catalog is null||company is null)return;busy=true;Editor.IsEnabled=false;Status.Text="";try{await action(service,catalog,company);}catch(Exception error)when(LocalStorageErrors.IsExpected(error)){Status.Text=LocalStorageErrors.Describe(error);}finally{busy=false;Editor.IsEnabled=true;JournalButton.IsEnabled=CompleteButton.IsEnabled=book is not null;}}
void Dismiss(object? sender,RoutedEventArgs args)=>Close();
/// <summary>
/// Expected, Revision and Hash come from the store snapshot and are saved with the close.
/// </summary>
sealed record CashBook(Account Account,DateOnly Date,decimal Expected,long Revision,string Hash,ExportTable Table);}
