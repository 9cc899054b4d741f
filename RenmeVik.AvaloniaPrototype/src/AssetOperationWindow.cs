/*
 * A dialog for one registered asset that either records an undo or void of an earlier change, or
 * works out a depreciation or retirement proposal and then saves it or passes it on. Mode changes
 * pick a default date, and every input change throws away the current proposal. Prepare asks
 * AssetService for a proposal on a background thread and checks it against the catalog revision
 * and the asset version. Save and Transfer both close through SaveAndCloseAsync. The preparing
 * flag blocks a second Prepare and blocks closing while one is running.
 */
using Avalonia.Controls; using Avalonia.Interactivity; using RenmeVik.Application.Assets;
using RenmeVik.Domain; using RenmeVik.Domain.Accounts; using RenmeVik.Domain.Assets; using RenmeVik.Infrastructure.Persistence; using System;
using System.Linq; using System.Threading.Tasks;
namespace RenmeVik.AvaloniaPrototype;
/// <summary>What the asset dialog returns: a saved change (Transfer null) or a proposal to hand on as a journal draft.</summary>
internal sealed record AssetOperationResult(AssetProposal? Transfer);
public partial class AssetOperationWindow:LedgerOperationWindow{AssetService? service;AssetCatalog? catalog;RegisteredAsset? asset;AssetChange? undo;bool voiding,preparing;AssetProposal? proposal;bool IsRetirement=>(Mode.SelectedItem as FormChoice<bool>)?.Value==true;
 public AssetOperationWindow()
 {
  // Using |= keeps a cancel set by another handler, and it also blocks closing while a proposal is
  // being computed.
  InitializeComponent();Closing+=(_,args)=>args.Cancel|=preparing;
 }
 internal AssetOperationWindow(AssetService service,AssetCatalog catalog,RegisteredAsset asset,AssetChange? undo=null,bool voiding=false):this()
 {
  // The heading shows the profile name from the latest history row that changed the profile, and
  // falls back to the definition's profile.
  this.service=service;this.catalog=catalog;this.asset=asset;this.undo=undo;this.voiding=voiding;var definition=asset.Definition;Heading.Text=$"{definition.Number} · {asset.History.LastOrDefault(row=>row.Change.Profile is not null)?.Change.Profile?.Name??definition.Profile.Name}";Date.Text=Today().ToString("dd.MM.yyyy",Program.German);
  // Undo and void need no proposal, and Invalidate returns early in these modes, so the Save
  // button is never disabled here.
  if(undo is not null||voiding){PlanPane.IsVisible=false;Height=460;Title=voiding?"Anlageerfassung aufheben":"Anlagenzuordnung aufheben";SaveButton.Content="Aufhebung speichern";if(undo is not null){Heading.Text+=$" · {undo.Date:dd.MM.yyyy} · {undo.Amount:N2} EUR";}}
  else{Title="AfA oder Abgang prüfen";IncludeMonth.ItemsSource=new[]{new FormChoice<bool>(true,"Abgangsmonat berücksichtigen"),new FormChoice<bool>(false,"Abgangsmonat auslassen")};ContraAccount.ItemsSource=catalog.Accounts.Where(row=>row.IsActive&&row.Type==AccountType.Expense).Select(row=>new FormChoice<Guid>(row.Id,row.Number+" · "+row.Name)).ToArray();Mode.ItemsSource=new[]{new FormChoice<bool>(false,"Nächster AfA-Monat"),new FormChoice<bool>(true,"Anlagenabgang")};Mode.SelectedIndex=0;}
 }
 void ChangeMode(object? sender,SelectionChangedEventArgs e)
 {
  if(asset is not {} selected)return;
  RetirementPane.IsVisible=IsRetirement;
  // The suggested date is the first planned row with a positive amount that has no matched journal
  // yet.
  var next=AssetRules.Plan(selected.Definition,selected.Changes,null,true).FirstOrDefault(row=>row.Amount>0&&row.MatchedJournalId is null)?.Date;
  // A retirement defaults to today, and depreciation defaults to the next open plan month, or to
  // today if there is none.
  Date.Text=(IsRetirement?Today():next??Today()).ToString("dd.MM.yyyy",Program.German);
  Invalidate();
 }
 void ChangeInput(object? sender,SelectionChangedEventArgs e)=>Invalidate();
 void ChangeDate(object? sender,TextChangedEventArgs e)=>Invalidate();
 void Invalidate()
 {
  proposal=null;
  // The named controls can still be null if a change handler fires before they are set.
  if(ProposalText is null||TransferButton is null||SaveButton is null)return;
  if(undo is not null||voiding)return;
  // Hiding the match list and the Transfer button and disabling Save stops a stale proposal from
  // being saved after the date or mode changes.
  ProposalText.Text=null;MatchPane.IsVisible=TransferButton.IsVisible=SaveButton.IsEnabled=false;Match.ItemsSource=null;
 }
 async void Prepare(object? sender,RoutedEventArgs e)
 {
  if(service is not {} current||catalog is not {} data||asset is not {} selected||preparing)return;
  Invalidate();preparing=true;Editor.IsEnabled=false;
  try
  {
   var day=RequiredDate(Date.Text,"Vorgangsdatum");var retirement=IsRetirement;
   var month=(IncludeMonth.SelectedItem as FormChoice<bool>)?.Value;var contra=(ContraAccount.SelectedItem as FormChoice<Guid>)?.Value;
   // The month choice and the contra account are sent only for a retirement, and depreciation
   // always gets null for both.
   var result=await Task.Run(()=>current.ProposeAsync(selected.Definition.CompanyId,selected.Definition.Id,day,retirement,retirement?month:null,retirement?contra:null));
   // The proposal is thrown away when the catalog or the asset has moved on since the dialog was
   // loaded.
   if(result.Revision!=data.Revision||result.AssetVersion!=selected.Version)throw new DomainValidationException("Der Anlagenstand wurde geändert. Bitte neu laden.");
   proposal=result;
   // The debit account may be missing and then shows blank, while Single throws unless exactly one
   // account matches the credit id.
   var debit=data.Accounts.FirstOrDefault(row=>row.Id==result.DebitAccountId)?.Number;var credit=data.Accounts.Single(row=>row.Id==result.CreditAccountId).Number;
   var posting=result.Amount>0?"Soll "+debit+" · Haben "+credit:"Abgang mit Restwert null";
   ProposalText.Text=$"{day:dd.MM.yyyy} · {result.Amount:N2} EUR · {posting}\n{(result.PeriodOpen?"Periode offen":"Periode gesperrt")} · {result.MatchingJournalIds.Count} passende Journalbuchungen";
   var matches=data.Journals.Where(row=>result.MatchingJournalIds.Contains(row.Id)).Select(row=>new FormChoice<Guid>(row.Id,$"{row.Date:dd.MM.yyyy} · {row.Number}")).ToArray();
   Match.ItemsSource=matches;MatchPane.IsVisible=matches.Length!=0;
   // Save needs a matching journal, or a retirement with zero value that needs no posting. For
   // example, a retirement of 0 with no matches enables Save, but depreciation of 120 with no
   // match does not.
   SaveButton.IsEnabled=matches.Length!=0||result.Retirement&&result.Amount==0;
   // Transfer is offered only when there is an amount to post, the period is open, and no journal
   // already matches it.
   TransferButton.IsVisible=result.Amount>0&&result.PeriodOpen&&matches.Length==0;
   Status.IsVisible=false;
  }
  catch(Exception error) when(LocalStorageErrors.IsExpected(error)){Status.Text=LocalStorageErrors.Describe(error);Status.IsVisible=true;}
  finally{Editor.IsEnabled=true;preparing=false;}
 }
 async void Save(object? sender,RoutedEventArgs e)
 {
  if(service is not {} current||catalog is not {} data||asset is not {} selected)return;
  await this.SaveAndCloseAsync<AssetOperationResult>(Editor,Status,async()=>
  {
   var item=selected.Definition;var note=Note.Text?.Trim()??"";AssetChange change;
   // An undo keeps the earlier change's date, has amount 0 and points to the earlier change's id.
   // Retired maps to UndoRetirement, and any other action maps to UndoDepreciation.
   if(undo is {} prior){var action=prior.Action==AssetAction.Retired?AssetAction.UndoRetirement:AssetAction.UndoDepreciation;change=new AssetChange(Guid.NewGuid(),item.Id,selected.Version+1,action,prior.Date,0m,null,prior.Id,null,null,null,note);}
   else if(voiding){change=new AssetChange(Guid.NewGuid(),item.Id,selected.Version+1,AssetAction.Voided,Today(),0m,null,null,null,null,null,note);}
   else
   {
    // Prepare must have run since the last input change, because Invalidate clears the proposal.
    var ready=proposal??throw new DomainValidationException("Bitte zuerst den Vorschlag berechnen.");
    var journal=(Match.SelectedItem as FormChoice<Guid>)?.Value;
    if(ready.Amount>0&&journal is null)throw new DomainValidationException("Bitte die festgeschriebene Buchung wählen.");
    // A contra account is stored only for a retirement with a positive amount, taken from the
    // proposal's DebitAccountId.
    change=new AssetChange(Guid.NewGuid(),item.Id,selected.Version+1,ready.Retirement?AssetAction.Retired:AssetAction.Depreciation,ready.Date,ready.Amount,journal,null,null,ready.IncludeRetirementMonth,ready.Retirement&&ready.Amount>0?(Guid?)ready.DebitAccountId:null,note);
   }
   await Task.Run(()=>current.ChangeAsync(item.CompanyId,data.Revision,change));
   // A null Transfer tells the caller that the change was saved rather than handed on.
   return new AssetOperationResult(null);
  });
 }
 async void Transfer(object? sender,RoutedEventArgs e)
 {
  if(service is not {} current||proposal is not {} prior||prior.Amount<=0||!prior.PeriodOpen)return;
  await this.SaveAndCloseAsync<AssetOperationResult>(Editor,Status,async()=>
  {
   // The proposal is computed again with the same parameters, and for a retirement the earlier
   // debit account is passed as the contra account.
   var fresh=await Task.Run(()=>current.ProposeAsync(prior.CompanyId,prior.AssetId,prior.Date,prior.Retirement,prior.IncludeRetirementMonth,prior.Retirement?(Guid?)prior.DebitAccountId:null));
   // Any drift fails the transfer, including a newly matching journal, which would make a new
   // draft a duplicate.
   if(fresh.Revision!=prior.Revision||fresh.AssetVersion!=prior.AssetVersion||fresh.Amount!=prior.Amount||!fresh.PeriodOpen||fresh.MatchingJournalIds.Count>0)throw new DomainValidationException("Der Vorschlag ist überholt. Bitte erneut prüfen.");
   return new AssetOperationResult(fresh);
  });
 }
 /// <summary>
 /// This is the local calendar date with no time part.
 /// </summary>
 static DateOnly Today()=>DateOnly.FromDateTime(DateTime.Today);
 void Dismiss(object? sender,RoutedEventArgs e)=>Close();
}
