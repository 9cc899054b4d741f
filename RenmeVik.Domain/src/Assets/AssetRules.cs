/*
 * Validates fixed-asset definitions and their event histories, and derives a straight-line monthly
 * depreciation schedule from them. A history is an ordered list of AssetChange events. Change
 * checks each new event against the events before it, while ActiveDepreciations, Retirement and
 * Voided read the current state by ignoring entries cancelled through an undo's ReversesId. Plan
 * builds the schedule that RetirementAmount and Project read, and Depreciation and Retired events
 * must match a two-line journal through MatchJournal. Every failed rule throws
 * DomainValidationException.
 */
using RenmeVik.Domain.Accounts;
namespace RenmeVik.Domain.Assets;
public static class AssetRules
{
 /// <summary>
 /// Definition rejects any asset whose Rules value differs from this identifier, so Plan only runs
 /// for assets on the linear monthly method.
 /// </summary>
 public const string LinearRules="RenmeVik.LinearMonthly/1";
 /// <summary>
 /// Null always fails; optional only lets an empty or whitespace value pass, and the length and
 /// control-character checks still apply.
 /// </summary>
 public static void Text(string value,int maximum=1000,bool optional=false){if(value is null||!optional&&string.IsNullOrWhiteSpace(value)||value.Length>maximum||value.Any(char.IsControl))throw new DomainValidationException($"Text benötigt {(optional?0:1)} bis {maximum} Zeichen ohne Steuerzeichen.");}
 /// <summary>
 /// At most two decimals are allowed, so 1.005 fails, and values are capped at long.MaxValue cents.
 /// </summary>
 public static void Money(decimal value,bool positive=false){if(value<0||positive&&value==0||decimal.Round(value,2)!=value||value>92233720368547758.07m)throw new DomainValidationException("Positiven bzw. nicht negativen centgenauen Betrag im Centwertebereich eingeben.");}
 /// <summary>
 /// For a day in February of a leap year this gives February 29; every plan month is dated this
 /// way.
 /// </summary>
 public static DateOnly EndOfMonth(DateOnly date)=>new(date.Year,date.Month,DateTime.DaysInMonth(date.Year,date.Month));
 public static void Profile(AssetProfile profile){Text(profile.Name,240);Text(profile.Location,240,true);Text(profile.Serial,100,true);}
 public static void Definition(AssetDefinition a)
 {
  // Number must already be trimmed, ReviewNote is required, Reviewed must be true, and Residual
  // must be below Cost, so at least one cent is depreciated.
  Text(a.Number,30,false);Text(a.ReviewNote,1000);Profile(a.Profile);Money(a.Cost,true);Money(a.Residual);if(a.Id==Guid.Empty||a.CompanyId==Guid.Empty||a.Number!=a.Number.Trim()||a.Residual>=a.Cost||a.LifeMonths is<1 or>1200||a.Acquired==default||a.InUse<a.Acquired||a.AssetAccountId==Guid.Empty||a.ExpenseAccountId==Guid.Empty||a.AssetAccountId==a.ExpenseAccountId||a.AcquisitionJournalId==Guid.Empty||a.SourcePosition<0||a.DocumentId==Guid.Empty||a.Rules!=LinearRules||!a.Reviewed)throw new DomainValidationException("Vollständige geprüfte Anlageparameter erforderlich: Kosten > Restwert, Nutzungsdauer 1–1200 Monate, Nutzungsbeginn ab Anschaffung, getrennte Konten und Anschaffungsquelle.");
  // DateOnly.AddMonths throws past DateOnly.MaxValue, so computing the last schedule month here
  // keeps Plan from failing later.
  try{EndOfMonth(a.InUse.AddMonths(a.LifeMonths-1));}catch(ArgumentOutOfRangeException){throw new DomainValidationException("Das Ende des Anlagenplans liegt außerhalb des Datumsbereichs.");}
 }
 /// <summary>
 /// historical relaxes only the IsActive requirement; company, type and ID must still match.
 /// </summary>
 public static void Accounts(AssetDefinition a,IReadOnlyList<Account> accounts,bool historical=false){RequireAccount(a.CompanyId,a.AssetAccountId,AccountType.Asset,accounts,historical);RequireAccount(a.CompanyId,a.ExpenseAccountId,AccountType.Expense,accounts,historical);}
 public static void RequireAccount(Guid company,Guid id,AccountType type,IReadOnlyList<Account> accounts,bool historical=false){if(!accounts.Any(x=>x.Id==id&&x.CompanyId==company&&x.Type==type&&(historical||x.IsActive)))throw new DomainValidationException("Passendes aktives Sachkonto desselben Mandanten erforderlich.");}
 /// <summary>
 /// A depreciation counts as active unless some UndoDepreciation names its Id in ReversesId,
 /// wherever that undo sits in the list.
 /// </summary>
 public static IReadOnlyList<AssetChange> ActiveDepreciations(IReadOnlyList<AssetChange> history)=>history.Where(x=>x.Action==AssetAction.Depreciation&&!history.Any(u=>u.Action==AssetAction.UndoDepreciation&&u.ReversesId==x.Id)).ToArray();
 /// <summary>
 /// Takes the last Retired event without a matching UndoRetirement, so after retire, undo and
 /// retire again, the second retirement is returned.
 /// </summary>
 public static AssetChange? Retirement(IReadOnlyList<AssetChange> history)=>history.LastOrDefault(x=>x.Action==AssetAction.Retired&&!history.Any(u=>u.Action==AssetAction.UndoRetirement&&u.ReversesId==x.Id));
 public static bool Voided(IReadOnlyList<AssetChange> history)=>history.Any(x=>x.Action==AssetAction.Voided);
 public static IReadOnlyList<AssetMonth> Plan(AssetDefinition a,IReadOnlyList<AssetChange> history,DateOnly? stop=null,bool includeMonth=true)
 {
  // An active retirement overrides both stop and includeMonth, so a caller's cut-off is ignored
  // once an asset is retired; IncludeRetirementMonth is read with !, and Change requires it on
  // Retired events. A stop before InUse yields an empty plan.
  Definition(a);var retirement=Retirement(history);if(retirement is not null){stop=retirement.Date;includeMonth=retirement.IncludeRetirementMonth!.Value;}var links=ActiveDepreciations(history);var result=new List<AssetMonth>();decimal accumulated=0;if(stop is not null&&stop.Value<a.InUse)return result;
  // Only year and month are compared: every month before stop's month is kept, and stop's own
  // month is kept only when includeMonth is true.
  for(var i=0;i<a.LifeMonths;i++){var date=EndOfMonth(a.InUse.AddMonths(i));if(stop is not null){if(date.Year>stop.Value.Year)break;if(date.Year==stop.Value.Year&&date.Month>stop.Value.Month)break;if(!includeMonth&&date.Year==stop.Value.Year&&date.Month==stop.Value.Month)break;}
   // Each amount is the rounded cumulative share minus the previous cumulative, so rounding never
   // drifts and the last month reaches Cost minus Residual exactly. Example: 0.02 over 3 months
   // gives cumulatives 0.01, 0.01 and 0.02, and amounts 0.01, 0 and 0.01.
   var cumulative=decimal.Round((a.Cost-a.Residual)*(i+1)/a.LifeMonths,2,MidpointRounding.AwayFromZero);var amount=cumulative-accumulated;result.Add(new(date,amount,cumulative,a.Cost-cumulative,links.SingleOrDefault(x=>x.Date==date)?.JournalId));accumulated=cumulative;}return result;
 }
 public static decimal RetirementAmount(AssetDefinition a,IReadOnlyList<AssetChange> history,DateOnly date,bool include)
 {
  // The plan is cut at the retirement date; an active retirement already in history would override
  // that cut, which Change rules out before calling this.
  if(date<a.Acquired)throw new DomainValidationException("Abgang darf nicht vor der Anschaffung liegen.");var plan=Plan(a,history,date,include);var links=ActiveDepreciations(history);
  // Every positive month up to the cut-off must be linked with the same amount, and no link may
  // lie beyond it; zero-amount months need no link.
  if(plan.Any(x=>x.Amount>0&&!links.Any(l=>l.Date==x.Date&&l.Amount==x.Amount))||links.Any(x=>!plan.Any(p=>p.Date==x.Date)))throw new DomainValidationException("Vor dem Abgang alle erforderlichen positiven AfA-Monate zuordnen; spätere Zuordnungen zuerst aufheben.");
  // The residual stays inside the result, and an empty plan returns the full Cost. Example: Cost
  // 1200, life 12 and four kept months give 1200 - 400 = 800.
  return a.Cost-(plan.LastOrDefault()?.Accumulated??0);
 }
 public static AssetProjection Project(AssetDefinition a,IReadOnlyList<AssetChange> history,DateOnly asOf)
 {
  // Status precedence runs: voided, not acquired, retired, not in use, fully depreciated, active.
  if(asOf==default)throw new DomainValidationException("Gültigen Auswertungsstichtag eingeben.");var plan=Plan(a,history);var links=ActiveDepreciations(history).Where(x=>x.Date<=asOf).ToArray();var retirement=Retirement(history);var retired=retirement is not null&&retirement.Date<=asOf;var voided=Voided(history);var acquired=a.Acquired<=asOf;var planned=plan.Where(x=>x.Date<=asOf).LastOrDefault()?.Accumulated??0m;var assigned=links.Sum(x=>x.Amount);var status=voided?"Erfassung aufgehoben":!acquired?"Noch nicht angeschafft":retired?"Abgegangen":asOf<a.InUse?"Noch nicht in Nutzung":planned==a.Cost-a.Residual?"Planmäßig abgeschrieben":"Aktiv";
  // The newest Metadata profile replaces the definition's profile. Both book values are zero when
  // the asset is not yet acquired, retired or voided. The year figures cover only months in asOf's
  // year, with planned months limited to asOf and set to zero if voided. The retirement is
  // returned even when it lies after asOf.
  var profile=history.LastOrDefault(x=>x.Action==AssetAction.Metadata)?.Profile??a.Profile;return new(a,profile,status,asOf,planned,assigned,!acquired||retired||voided?0:a.Cost-planned,!acquired||retired||voided?0:a.Cost-assigned,voided?0:plan.Where(x=>x.Date<=asOf&&x.Date.Year==asOf.Year).Sum(x=>x.Amount),links.Where(x=>x.Date.Year==asOf.Year).Sum(x=>x.Amount),retirement,plan);
 }
 public static void MatchJournal(AssetDefinition a,AssetJournal journal,DateOnly date,decimal amount,Guid debitAccount,bool historical=false){
  // The journal must be an unreversed original entry, unless historical, with exactly two lines:
  // one debiting debitAccount and one crediting the asset account, both for amount.
  if(journal.CompanyId!=a.CompanyId||journal.Date!=date||journal.ReversesId!=null||(!historical&&journal.Reversed)||journal.Lines.Count!=2||amount<=0||!journal.Lines.Any(x=>x.AccountId==debitAccount&&x.Debit==amount&&x.Credit==0)||!journal.Lines.Any(x=>x.AccountId==a.AssetAccountId&&x.Credit==amount&&x.Debit==0))throw new DomainValidationException("Passende nicht stornierte Zwei-Zeilen-Originalbuchung desselben Mandanten mit exakt passendem Datum, Aufwand-Soll und Anlagen-Haben erforderlich.");
 }
 public static void Change(AssetDefinition a,IReadOnlyList<AssetChange> previous,AssetChange change,IReadOnlyList<AssetJournal> journals,IReadOnlyList<Account> accounts,bool historical=false)
 {
  // Version must equal previous.Count + 1, so an event built on an outdated history is rejected;
  // Note is required, Amount must be a non-negative cent value, and nothing may follow a Voided
  // event.
  Text(change.Note);Money(change.Amount);if(change.Id==Guid.Empty||change.AssetId!=a.Id||change.Version!=previous.Count+1||change.Date==default||!Enum.IsDefined(change.Action)||previous.Any(x=>x.Id==change.Id)||Voided(previous))throw new DomainValidationException("Anlagenereignis benötigt einen unveränderten gültigen Anlagenstand.");
  // Created must come first, be dated on Acquired and carry no amount; the switch below has no
  // case for it.
  var retirement=Retirement(previous);var links=ActiveDepreciations(previous);if(change.Action==AssetAction.Created){if(previous.Count!=0||change.Date!=a.Acquired||change.Amount!=0)throw new DomainValidationException("Anlageerfassung nur als erstes Ereignis.");}else if(previous.Count==0)throw new DomainValidationException("Anlage zuerst erfassen.");
  switch(change.Action){
   case AssetAction.Metadata:
    if(retirement is not null||change.Profile is null)throw new DomainValidationException("Nur aktive Anlage mit vollständigen Stammdaten ändern.");Profile(change.Profile);break;
   case AssetAction.Depreciation:
    // The only acceptable month is the earliest positive plan month that is still unlinked, so
    // months are linked in order and zero-amount months are skipped.
    if(retirement is not null)throw new DomainValidationException("Abgang zuerst aufheben.");Accounts(a,accounts,historical);var next=Plan(a,previous).FirstOrDefault(x=>x.Amount>0&&!links.Any(l=>l.Date==x.Date));if(next is null||next.Date!=change.Date||next.Amount!=change.Amount||change.JournalId is null)throw new DomainValidationException("Nur den nächsten offenen positiven AfA-Monat mit exakt passendem Betrag zuordnen.");
    // The journal must debit the expense account and credit the asset account for this amount on
    // this date.
    MatchJournal(a,journals.SingleOrDefault(x=>x.Id==change.JournalId)??throw new DomainValidationException("AfA-Journal fehlt."),change.Date,change.Amount,a.ExpenseAccountId,historical);break;
   case AssetAction.UndoDepreciation:
    // Only the latest active link by date can be undone, so the linked months stay an unbroken run
    // of the plan's first positive months.
    var last=links.OrderBy(x=>x.Date).LastOrDefault();if(retirement is not null||last is null||change.ReversesId!=last.Id||change.Date!=last.Date)throw new DomainValidationException("Nur die letzte aktive AfA-Zuordnung aufheben; Abgang vorher aufheben.");break;
   case AssetAction.Retired:
    // Amount must equal RetirementAmount, which also requires every positive month up to the
    // retirement to be linked first.
    if(retirement is not null||change.IncludeRetirementMonth is null)throw new DomainValidationException("Aktive Anlage und ausdrücklich gewählte Behandlung des Abgangsmonats erforderlich.");var expected=RetirementAmount(a,previous,change.Date,change.IncludeRetirementMonth.Value);if(change.Amount!=expected)throw new DomainValidationException("Abgangsbetrag entspricht nicht dem nachgewiesenen Restbuchwert.");
    // A zero remaining value must come without a journal or contra account; otherwise the value is
    // written off by debiting an Expense contra account and crediting the asset account.
    if(expected==0){if(change.JournalId!=null||change.ContraAccountId!=null)throw new DomainValidationException("Abgang mit Restwert null benötigt keine Nullbuchung.");}else{if(change.ContraAccountId is not {} contra||change.JournalId is null)throw new DomainValidationException("Restwert-Ausbuchung mit Aufwandskonto und Journal erforderlich.");RequireAccount(a.CompanyId,contra,AccountType.Expense,accounts,historical);MatchJournal(a,journals.SingleOrDefault(x=>x.Id==change.JournalId)??throw new DomainValidationException("Abgangsjournal fehlt."),change.Date,expected,contra,historical);}break;
   case AssetAction.UndoRetirement:
    // The undo must name the active retirement's Id and repeat its date.
    if(retirement is null||change.ReversesId!=retirement.Id||change.Date!=retirement.Date)throw new DomainValidationException("Nur den aktiven Abgang aufheben.");break;
   case AssetAction.Voided:
    // Retirement and all depreciation links must be undone before voiding, the retirement first
    // and then the links from the latest back.
    if(retirement is not null||links.Count>0)throw new DomainValidationException("Vor Aufhebung der Anlageerfassung aktive Abgangs-/AfA-Verknüpfungen aufheben.");break;
  }
  // Fields of other actions must stay empty: Profile only on Metadata, IncludeRetirementMonth and
  // ContraAccountId only on Retired, ReversesId only on undos, and JournalId or a nonzero Amount
  // only on Depreciation or Retired.
  if(change.Action!=AssetAction.Metadata&&change.Profile is not null||change.Action!=AssetAction.Retired&&change.IncludeRetirementMonth is not null||change.Action!=AssetAction.Retired&&change.ContraAccountId is not null||change.Action is not(AssetAction.UndoDepreciation or AssetAction.UndoRetirement)&&change.ReversesId is not null||change.Action!=AssetAction.Depreciation&&change.Action!=AssetAction.Retired&&change.JournalId is not null||change.Action!=AssetAction.Depreciation&&change.Action!=AssetAction.Retired&&change.Amount!=0)throw new DomainValidationException("Ereignis enthält unzulässige Zusatzfelder.");
 }
}
