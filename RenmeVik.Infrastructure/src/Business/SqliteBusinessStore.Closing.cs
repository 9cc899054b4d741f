/*
 * Checks whether a requested accounting period or fiscal year is ready to close. It gathers
 * findings for most problems and throws only when the date range is invalid. It walks period
 * coverage, company master data, the liquid account reconciliation, cash counts, bank matching,
 * payment allocation on personal accounts, VAT review state and year-end profit warnings, then the
 * user's checklist confirmations. It returns three things: a SHA-256 hex fingerprint over the
 * request and the data read, the findings, and the journal balance of each liquid account.
 */
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Banking;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Vat;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    private async Task<ClosingReport> ClosingIntoAsync(LedgerDbContext db, BusinessCatalog data, ClosingRequest r, CancellationToken ct)
    {
        var findings = new List<CheckFinding>();
        void Add(string area, string text) => findings.Add(new(area, text, true));
        // Only this check throws: a default start, an end before the start, or an end after
        // today's local date from the injected time source. Every other problem becomes a finding.
        if (r.From == default || r.Until < r.From || r.Until > DateOnly.FromDateTime(time.GetLocalNow().DateTime)) throw new DomainValidationException("Abgeschlossenen vergangenen/heutigen Zeitraum wählen.");
        BusinessRules.Text(r.Evidence, 1000, "Abschlussvermerk");
        // Loads periods overlapping the requested range, ordered by start date, so the loop below
        // can walk them contiguously.
        var periods = (await db.AccountingPeriods.AsNoTracking().Where(x => x.CompanyId == data.CompanyId && x.StartsOn <= r.Until && x.EndsOn >= r.From).OrderBy(x => x.StartsOn).ToArrayAsync(ct));
        var expected = r.From;
        // Each period must start exactly where the previous one ended and must not pass the end
        // date. Example: From 1 Jan, periods 1–31 Jan and 1–28 Feb: expected becomes 1 Feb, then 1
        // Mar.
        foreach (var p in periods) { if (p.StartsOn != expected || p.EndsOn > r.Until) Add("Zeitraum", "Abschluss muss vollständige lückenlose Buchungsperioden enthalten."); expected = p.EndsOn.AddDays(1); }
        // Also catches the empty case: with no periods, expected stays at From and never reaches
        // the day after Until.
        if (expected != r.Until.AddDays(1)) Add("Zeitraum", "Buchungsperioden decken den Zeitraum nicht vollständig ab.");
        var years = await db.FiscalYears.AsNoTracking().Where(x => x.CompanyId == data.CompanyId).ToArrayAsync(ct);
        // A whole-year request needs a matching open fiscal year. Otherwise exactly one
        // overlapping period is allowed, and it must not be locked.
        if (r.WholeYear && !years.Any(x => IsOpenRequestedYear(x, r))) Add("Geschäftsjahr", "Ein noch offenes vollständiges Geschäftsjahr wählen.");
        else if(!r.WholeYear && (periods.Length!=1 || periods.Any(x=>IsPeriodLocked(x, years)))) Add("Periode","Eine noch offene vollständige Buchungsperiode wählen.");
        if(data.ProfileOn(r.Until)==null) Add("Mandant","Gültige Unternehmensstammdaten fehlen.");
        if(data.Finance.LiquidAccounts.Count==0) Add("Bank/Kasse","Alle betrieblichen liquiden Konten ausdrücklich festlegen.");
        // Submitted balances must name distinct accounts, and only accounts that are configured as
        // liquid.
        if (r.Balances.Select(x => x.AccountId).Distinct().Count() != r.Balances.Count || r.Balances.Any(x => !data.Finance.LiquidAccounts.Contains(x.AccountId))) Add("Abstimmung", "Jedes liquide Konto genau einmal abstimmen.");
        var liquid=new List<(Guid AccountId, string Account, decimal Journal)>();
        // Book balance is debit minus credit over posted entries dated up to Until. Example:
        // debits 500 and credits 120 give 380, and a stated actual of 380 passes. Single throws if
        // a liquid account ID has no account. The comparison is exact, with no tolerance.
        foreach (var a in data.Finance.LiquidAccounts) { var account=data.Invoices.Accounts.Single(x=>x.Id==a); var bookBalance=data.Invoices.Journal.Where(x=>x.Journal.Posted&&x.Journal.Date<=r.Until&&x.Journal.Lines.Any(y=>y.AccountId==account.Id)).SelectMany(x=>x.Journal.Lines).Where(x=>x.AccountId==account.Id).Sum(x=>x.Debit-x.Credit); liquid.Add((a, account.Number+" · "+account.Name, bookBalance)); var balance=r.Balances.SingleOrDefault(x=>x.AccountId==a); if(balance==null||string.IsNullOrWhiteSpace(balance.Evidence)) Add("Abstimmung", account.Number+": Kontoauszug/Zählung und Nachweis fehlen."); else { BusinessRules.Money(balance.Actual,false); if(balance.Actual!=bookBalance) Add("Abstimmung", account.Number+": externer/gezahlter Bestand und Buchbestand weichen ab."); }
         // For a cash account, every distinct day with a nonzero posting needs a close on or after
         // that day with zero difference. If that close is dated later than the day, only a hint
         // is added.
         if (data.Finance.CashAccounts.Contains(a)) { var closes=data.Latest<CashClose>("cash-close").Where(x=>x.AccountId==account.Id).ToArray(); foreach(var day in data.Invoices.Journal.Where(x=>x.Journal.Posted&&x.Journal.Date<=r.Until&&x.Journal.Lines.Any(y=>y.AccountId==account.Id&&y.Debit+y.Credit>0)).Select(x=>x.Journal.Date).Distinct()) if(!closes.Any(x=>x.Date>=day&&x.Difference==0)) Add("Kasse",$"{account.Number}: Zählabschluss ohne ungeklärte Differenz nach dem {day:dd.MM.yyyy} fehlt."); else if(!closes.Any(x=>x.Date==day)) findings.Add(new("Kasse",$"{account.Number}: Für {day:dd.MM.yyyy} liegt nur ein späterer Zählabschluss vor. Tägliche Einzelaufzeichnungen anhand der Belege gesondert prüfen.", false)); }
        }
        var banking = await SqliteBankStore.ReadAsync(db, data.CompanyId, ct);
        var activeMatches = RenmeVik.Domain.Banking.BankRules.Active(banking.History);
        // Active matches must add up to the absolute movement. Example: an outflow of -250 needs
        // matches totalling 250.
        foreach(var entry in banking.Entries.Where(x=>data.Finance.LiquidAccounts.Contains(x.AccountId))) if(activeMatches.Where(x=>x.MovementId==entry.Id).Sum(x=>x.Amount) != Math.Abs(entry.Movement.Amount)) Add("Bank",entry.Movement.Reference+": importierter Bankumsatz ist nicht vollständig abgeglichen.");
        var invoices=RenmeVik.Domain.Invoices.InvoiceRules.Active(data.Invoices.Events,r.Until);
        var personal = data.Invoices.Partners.PersonalAccounts.Select(x=>x.AccountId).ToHashSet();
        // Holds the IDs of entries that were reversed by a reversal dated on or before Until.
        var reversedAtDate = data.Invoices.Journal.Where(x=>x.Journal.Date<=r.Until && x.Journal.ReversesId!=null).Select(x=>x.Journal.ReversesId!.Value).ToHashSet();
        // A null journal reference maps to Guid.Empty, which is not expected among the reversed
        // IDs.
        foreach(var invalid in invoices.Where(x=>reversedAtDate.Contains(x.JournalEntryId ?? Guid.Empty)))
            Add("OP","Aktive Zahlungszuordnung verweist auf eine bis zum Stichtag stornierte Buchung.");
        // Checks only unreversed original entries. For a calendar-year close, each entry's
        // allocations come from EuerHistory.Basis, and any audit text it returns becomes a
        // finding. Each personal-account line's debit plus credit must equal the allocations to
        // invoices of that same personal account.
        foreach(var journal in data.Invoices.Journal.Where(x=>x.Journal.Date<=r.Until && !reversedAtDate.Contains(x.Journal.Id) && x.Journal.ReversesId==null)) { var available=invoices; if(r.WholeYear&&r.From==new DateOnly(r.Until.Year,1,1)) { string? historyAudit=null; available=EuerHistory.Basis(data,journal.Journal.Id,r.Until.Year,journal.Journal.Date,out historyAudit); if(historyAudit!=null)Add("OP-Jahreskorrektur",$"{journal.DocumentNumber}: {historyAudit}"); } foreach(var line in journal.Journal.Lines.Where(x=>personal.Contains(x.AccountId))) if(available.Where(x=>x.JournalEntryId==journal.Journal.Id&&data.Invoices.Invoices.Any(i=>i.Id==x.InvoiceId&&i.PersonalAccountId==line.AccountId)).Sum(x=>x.Amount)!=line.Debit+line.Credit) Add("OP",journal.DocumentNumber+": Zahlung auf Personenkonto ist nicht vollständig zugeordnet."); }
        var vat = await SqliteVatStore.ReadAsync(db, data.CompanyId, ct);
        // Single throws if the settlement's document is not in the catalog.
        foreach (var settlement in data.Latest<TaxSettlement>("tax-settlement").Where(x => x.NeedsReview)) Add("Umsatzsteuer", $"Zahlungsaufhebung bei {data.Documents.Single(x => x.Id == settlement.DocumentId).Number}: steuerliche Korrekturentscheidung fehlt; bestehende Steuer wurde nicht still rückgängig gemacht.");
        if (data.ProfileOn(r.Until)?.VatStatus == CompanyVatStatus.Regular)
        {
            if (vat.Policy is not { Approved: true }) Add("Umsatzsteuer", "Freigegebene Soll-/Ist-Grundlage fehlt.");
            // Each journal booked in the closing year needs its latest review for that year to
            // carry the current policy version. A missing policy flags every one of these
            // journals.
            foreach (var j in vat.Journals.Where(x => x.BookingDate.Year == r.Until.Year))
                if (vat.ReviewHistory.LastOrDefault(x => x.JournalId == j.Id && x.Year == j.BookingDate.Year)?.PolicyVersion != vat.Policy?.Version || vat.Policy == null) Add("Umsatzsteuer", $"{j.Number}: aktueller UStVA-Prüfstand für das Buchungsjahr fehlt.");
        }
        if (r.WholeYear)
        {
            if (data.ProfileOn(r.Until)?.ProfitMethod == ProfitMethod.Euer)
            {
                if (r.From != new DateOnly(r.Until.Year, 1, 1)) Add("EÜR", "EÜR-Assistent benötigt ein Kalenderjahr.");
                // Unassigned warnings from the profit report are added with an empty area.
                foreach (var warning in BusinessReports.Euer(data, r.Until.Year, "Abschlussprüfung").Unassigned)
                    Add("", warning);
            }
        }
        // The manual confirmation flags only add findings; none of them stops the run.
        if (!r.CompletenessChecked) Add("Vollständigkeit", "Bankauszüge, Kasse, offene Belege und OP-Liste auf Vollständigkeit prüfen.");
        if (!r.TaxChecked) Add("Steuern", "Steuerzeitpunkte, Anzahlungen, offene UStVA-Prüfungen und Korrekturen bestätigen.");
        if (r.WholeYear&&(!r.EuerChecked||!r.AssetsChecked)) Add("Jahresabschluss","Jahresabgrenzung, EÜR/Bilanz und Anlagen/AfA ausdrücklich prüfen.");
        if (!r.BackupChecked) Add("Sicherung", "Aktuelle Sicherung einschließlich Schlüssel/Vorlagen und Wiederherstellbarkeit prüfen.");
        // Besides revisions, the hash input takes the journal entries themselves and the loaded
        // periods and years. If any of these changes, the fingerprint changes.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new {r, data.Revision, invoiceRevision=data.Invoices.Revision, journalRevision=data.Invoices.Journal, banking = banking.Revision, tax = vat.Fingerprint, periods, years, taxVersion=data.Tax?.Version });
        // Distinct removes repeated findings, such as the gap message added once per misaligned
        // period, under CheckFinding's equality.
        return new(Convert.ToHexString(SHA256.HashData(bytes)), findings.Distinct().ToArray(),liquid);
    }
}
