/*
 * Builds German-language report tables from a business catalog: a closing-proof table, a monthly
 * finance summary with open invoice totals, a partner account statement and an EÜR cash-basis
 * review. Each public method reads the catalog's journal, invoices, invoice events and stored
 * settings, and returns a new table or report record without keeping state between calls. Euer
 * calls EuerComponents to split a sales document into net and tax credit lines after subtracting
 * advance documents. Lookups by id use Single throughout, so a missing or duplicated referenced id
 * throws instead of being skipped.
 */
using RenmeVik.Application.Reports;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Application.Business;

public static class BusinessReports
{
    /// <summary>
    /// The header text holds the request period, actor, timestamp, evidence, the five check flags
    /// as Ja/Nein and the source hash. The table has one row per reconciled balance, giving the
    /// account number, the actual balance and its evidence.
    /// </summary>
    public static ExportTable ClosingReceiptTable(
        BusinessCatalog data,
        ClosingReceipt receipt,
        string company)
    {
        var request = receipt.Request;
        // Breaks the hash into 32-character lines, so a 64-character digest prints as two lines.
        var hash = string.Join("\n", receipt.SourceHash.Chunk(32)
            .Select(x => new string(x)));
        static string Yes(bool value) => value ? "Ja" : "Nein";
        var evidence = $"{request.From:dd.MM.yyyy} bis {request.Until:dd.MM.yyyy} · {receipt.Actor} · {receipt.Timestamp:O}\n{request.Evidence}\nVollständigkeit: {Yes(request.CompletenessChecked)} · Steuern: {Yes(request.TaxChecked)} · EÜR/Bilanz: {Yes(request.EuerChecked)} · Anlagen: {Yes(request.AssetsChecked)} · Sicherung: {Yes(request.BackupChecked)}\nQuellstand SHA-256:\n{hash}";
        return new("Abschlussnachweis", company, evidence,
            (IReadOnlyList<string>)["Konto", "Abgestimmter Endbestand", "Nachweis"],
            request.Balances.Select(x => (IReadOnlyList<object?>)new object?[]
            {
                data.Invoices.Accounts.Single(a => a.Id == x.AccountId).Number,
                x.Actual, x.Evidence
            }).ToArray());
    }

    /// <summary>
    /// For each month 1 to 12 of the year, only posted journal entries in that month are used.
    /// </summary>
    public static FinanceReport Finance(BusinessCatalog data, int year, DateOnly asOf)
    {
        var monthly = new List<FinanceMonth>();
        for (var month = 1; month <= 12; month++)
        {
            var entries = data.Invoices.Journal.Where(x => x.Journal.Posted && x.Journal.Date.Year == year && x.Journal.Date.Month == month).ToArray();
            // Each entry is netted over the liquid accounts first. A transfer of 50 between two
            // liquid accounts nets to zero and counts as neither inflow nor outflow.
            var liquid = entries.Select(x => x.Journal.Lines.Where(l => data.Finance.LiquidAccounts.Contains(l.AccountId)).Sum(l => l.Debit - l.Credit)).ToArray();
            decimal Sum(AccountType type, bool debit) => entries.SelectMany(x => x.Journal.Lines).Where(x => data.Invoices.Accounts.Single(c => c.Id == x.AccountId).Type == type).Sum(x => debit ? x.Debit - x.Credit : x.Credit - x.Debit);
            // Positive entry nets sum to the inflow and negative ones to the outflow, with the
            // sign flipped. For example, entries of +100 and -30 give inflow 100 and outflow 30.
            // Revenue is credit minus debit, and expense is debit minus credit.
            monthly.Add(new(month, liquid.Where(x => x > 0).Sum(), -liquid.Where(x => x < 0).Sum(), Sum(AccountType.Revenue, false), Sum(AccountType.Expense, true)));
        }

        // Invoices are projected as of asOf, and voided or not-yet-booked ones are dropped. The
        // result holds remaining amounts for debit-side invoices, for the rest, and for the rest
        // already due on or before asOf.
        var items = data.Invoices.Invoices.Select(x => InvoiceRules.Project(x, data.Invoices.Events, asOf)).Where(x => !x.Voided && !x.NotYetBooked).ToArray();
        return new(monthly, items.Where(x => x.Invoice.IsDebit).Sum(x => x.Remaining), items.Where(x => !x.Invoice.IsDebit).Sum(x => x.Remaining), items.Where(x => !x.Invoice.IsDebit && x.Invoice.DueDate <= asOf).Sum(x => x.Remaining));
    }

    public static ExportTable PartnerStatement(BusinessCatalog data, Guid partner, DateOnly from, DateOnly until, string company)
    {
        // Rejects a default start date, an end before the start, or an unknown partner.
        if (from == default || until < from || data.Invoices.Partners.Partners.All(x => x.Id != partner)) throw new DomainValidationException("Partner und gültigen Zeitraum wählen.");
        var invoices = data.Invoices.Invoices.Where(x => x.Partner.PartnerId == partner).ToDictionary(x => x.Id);
        var movements = new List<(DateOnly Date, long Sequence, string Document, string Text, decimal Debit)>();
        var opening = 0m;
        // All events up to the end date are read, so earlier ones can form the opening balance.
        // Events on other partners' invoices miss the dictionary and are skipped.
        foreach (var e in data.Invoices.Events.Where(x => x.Date <= until)) if (invoices.TryGetValue(e.InvoiceId, out var i))
        {
            // Debit-side invoices raise the partner's debit balance and others lower it. For
            // example, a non-debit invoice of gross 200 registers as -200, and a payment of 50 on
            // it gives +50.
            var sign = i.IsDebit ? 1m : -1m;
            var value = e.Action switch
            {
                InvoiceAction.Registered => sign * i.Gross,
                InvoiceAction.Void => -sign * i.Gross,
                InvoiceAction.Payment or InvoiceAction.Discount or InvoiceAction.CreditOffset => -sign * e.Amount,
                InvoiceAction.Undo => 0,
                _ => throw new DomainValidationException("Unbekannter Kontokorrentvorgang.")
            };
            var label = e.Action switch
            {
                InvoiceAction.Registered => "Rechnung erfasst", InvoiceAction.Payment => "Zahlung",
                InvoiceAction.Discount => "Skonto", InvoiceAction.CreditOffset => "Gutschriftverrechnung",
                InvoiceAction.Undo => "Aufhebung", InvoiceAction.Void => "Rechnung aufgehoben",
                _ => throw new DomainValidationException("Unbekannter Kontokorrentvorgang.")
            };
            // An undo reverses the earlier event by taking the opposite of that event's
            // -sign×amount. If the undone event was a credit offset, the credit invoice's
            // counter-row is reversed too, added before the main row.
            if (e.Action == InvoiceAction.Undo)
            {
                var original = data.Invoices.Events.Single(x => x.Id == e.ReversesEventId);
                value = sign * original.Amount;
                if (original.CreditInvoiceId is { } cid && invoices.TryGetValue(cid, out var credit))
                    movements.Add((e.Date, e.Sequence, credit.Number, "Aufhebung Gutschriftverrechnung", (credit.IsDebit ? 1m : -1m) * original.Amount));
            }
            movements.Add((e.Date, e.Sequence, i.Number, label + " · " + e.Note, value));
            // A credit offset also posts a counter-movement on the credit invoice, but only if
            // that invoice belongs to the same partner.
            if (e.Action == InvoiceAction.CreditOffset && e.CreditInvoiceId is { } creditId && invoices.TryGetValue(creditId, out var creditInvoice))
                movements.Add((e.Date, e.Sequence, creditInvoice.Number, "Gutschriftverrechnung", (creditInvoice.IsDebit ? -1m : 1m) * e.Amount));
        }
        // Movements dated before the start form the opening balance. The first row shows that
        // balance with zero debit and credit.
        opening = movements.Where(x => x.Date < from).Sum(x => x.Debit);
        var rows = new List<IReadOnlyList<object?>> { new object?[] { from, "", "Anfangssaldo", 0m, 0m, opening } };
        // Rows from one event share a sequence number. Because OrderBy is stable, they keep the
        // order in which they were added.
        foreach (var m in movements.Where(x => x.Date >= from).OrderBy(x => x.Date).ThenBy(x => x.Sequence))
        {
            opening += m.Debit;
            // Positive movements go in the Soll column and negative ones in Haben, while the
            // running balance keeps the sign.
            rows.Add(new object?[] { m.Date, m.Document, m.Text, Math.Max(m.Debit, 0), Math.Max(-m.Debit, 0), opening });
        }

        return new("Partnerkontoauszug", company, $"{data.Invoices.Partners.Partners.Single(x => x.Id == partner).Profile.Name} · {from:dd.MM.yyyy} bis {until:dd.MM.yyyy} · Sollsaldo positiv, Habensaldo negativ · EUR",
            ["Datum", "Beleg", "Vorgang", "Soll", "Haben", "Saldo"], rows);
    }

    public static EuerReport Euer(BusinessCatalog data, int year, string company)
    {
        // ToDictionary throws if one account has two mappings for the year.
        var mappings = data.Latest<EuerMapping>("euer-mapping").Where(x => x.Year == year).ToDictionary(x => x.AccountId);
        var rows = new List<(string Position, string Description, string Document, DateOnly Date, decimal Revenue, decimal Expense)>();
        var issues = new List<string>();
        if (data.Finance.LiquidAccounts.Count == 0) issues.Add("Zuerst alle betrieblichen Bank- und Kassenkonten festlegen.");
        var personal = data.Invoices.Partners.PersonalAccounts.Select(x => x.AccountId).ToHashSet();
        var timings = data.Latest<EuerTiming>("euer-timing").Where(x => x.Active).ToDictionary(x => x.JournalId);
        // An active timing entry moves a journal entry into its target year instead of the year of
        // its own date.
        foreach (var entry in data.Invoices.Journal.Where(x => x.Journal.Posted && (timings.TryGetValue(x.Journal.Id, out var t) ? t.TargetYear : x.Journal.Date.Year) == year))
        {
            // Only cash-effective entries count: an entry with no net change on liquid accounts is
            // skipped.
            if (entry.Journal.Lines.Where(x => data.Finance.LiquidAccounts.Contains(x.AccountId)).Sum(x => x.Debit - x.Credit) == 0) continue;
            if (timings.TryGetValue(entry.Journal.Id, out var timing)) AssuranceRules.ValidateTiming(timing, entry.Journal.Date);
            var attribution = EuerHistory.Basis(data, entry.Journal.Id, year, entry.Journal.Date, out var basisError);
            // A basis error is recorded as an issue, but the entry is still processed.
            if (basisError is not null) issues.Add($"{entry.DocumentNumber}: {basisError}");
            var working = new List<(Guid Account, decimal Debit, decimal Credit)>();
            foreach (var line in entry.Journal.Lines.Where(x => !data.Finance.LiquidAccounts.Contains(x.AccountId)))
            {
                // Lines that are not on personal accounts, or that are on personal accounts with
                // their own mapping, are used as booked.
                if (!personal.Contains(line.AccountId) || mappings.ContainsKey(line.AccountId)) { working.Add((line.AccountId, line.Debit, line.Credit)); continue; }
                var allocations = attribution.Where(x => x.Action == InvoiceAction.Payment && x.JournalEntryId == entry.Journal.Id
                    && data.Invoices.Invoices.Single(i => i.Id == x.InvoiceId).PersonalAccountId == line.AccountId).ToArray();
                // Otherwise the personal-account amount must equal this entry's payment
                // allocations to invoices booked on that account. If it does not, an issue is
                // recorded and the line is dropped.
                if (allocations.Sum(x => x.Amount) != line.Debit + line.Credit) { issues.Add($"{entry.DocumentNumber}: Zahlung auf Personenkonto nicht vollständig einer Rechnung zugeordnet."); continue; }
                foreach (var allocation in allocations)
                {
                    var invoice = data.Invoices.Invoices.Single(x => x.Id == allocation.InvoiceId);
                    var payment = data.Invoices.Journal.Single(x => x.Journal.Id == invoice.JournalEntryId);
                    // Dunning letters are not sales documents. More than one document for the
                    // invoice throws.
                    var document = data.Documents.SingleOrDefault(x => x.InvoiceId == invoice.Id);
                    // Without a sales document, the invoice's booking lines other than the
                    // personal account serve as components.
                    var invoiceComponents = document is null
                        ? payment.Journal.Lines.Where(l => l.AccountId != line.AccountId).ToArray()
                        : EuerComponents(data, document);
                    var invoiceAmount = allocation.Amount; var prior = 0m;
                    // Earlier payments on this invoice, ordered by sequence, determine how much of
                    // each component has already been recognised.
                    var allocated = attribution.Where(x => x.InvoiceId == invoice.Id && x.Action == InvoiceAction.Payment && x.Sequence < allocation.Sequence).Sum(x => x.Amount);
                    for (var i = 0; i < invoiceComponents.Length; i++)
                    {
                        // Cumulative rounding makes successive payments add up exactly to the
                        // rounded full share. For example, net credit 100 on gross 119 with two
                        // payments of 59.50 gives round(50) - 0 = 50, then round(100) - 50 = 50.
                        var l = invoiceComponents[i]; var part = BusinessRules.Round((l.Credit - l.Debit) * (allocated + allocation.Amount) / invoice.Gross) - BusinessRules.Round((l.Credit - l.Debit) * allocated / invoice.Gross);
                        // The last component takes the remainder so the parts add up to the
                        // allocation. For example, gross 119 with net 100 first and tax 19 last: a
                        // payment of 59.50 gives net 50 and tax 9.50.
                        if (i == invoiceComponents.Length - 1) part = (invoice.IsDebit ? invoiceAmount : -invoiceAmount) - prior;
                        prior += part;
                        working.Add((l.AccountId, Math.Max(0, -part), Math.Max(0, part)));
                    }
                }
            }
            foreach (var part in working)
            {
                // A part on an account without a mapping for the year is reported as an issue and
                // skipped. Neutral mappings add no row.
                if (!mappings.TryGetValue(part.Account, out var mapping)) { issues.Add($"{entry.DocumentNumber}: Konto {data.Invoices.Accounts.Single(a => a.Id == part.Account).Number} ohne bestätigte EÜR-Zuordnung {year}."); continue; }
                if (mapping.Treatment == EuerTreatment.Neutral) continue;
                rows.Add((mapping.Position, mapping.Description, entry.DocumentNumber + (timing is null ? "" : " · Jahresabgrenzung: " + timing.Evidence), entry.Journal.Date,
                    mapping.Treatment == EuerTreatment.Receipt ? part.Credit - part.Debit : 0m,
                    mapping.Treatment == EuerTreatment.Expense ? part.Debit - part.Credit : 0m));
            }
        }

        // Confirmed manual adjustments are dated 31 December of the report year.
        foreach (var adjustment in data.Latest<EuerAdjustment>("euer-adjustment").Where(x => x.Year == year))
            rows.Add((adjustment.Position, adjustment.Description, "Ergänzung: " + adjustment.Evidence, new DateOnly(year, 12, 31),
                adjustment.Treatment == EuerTreatment.Receipt ? adjustment.Amount : 0,
                adjustment.Treatment == EuerTreatment.Expense ? adjustment.Amount : 0));

        var resultRows = rows.OrderBy(x => x.Position).ThenBy(x => x.Date).Select(x => (IReadOnlyList<object?>)new object?[] { x.Position, x.Description, x.Date, x.Document, x.Revenue, x.Expense, x.Revenue - x.Expense }).ToList();
        // The total row adds up every row, including adjustments. Issues are deduplicated before
        // they are returned.
        resultRows.Add(new object?[] { "SUMME", "Zahlungsbezogene Auswertung einschließlich bestätigter Ergänzungen", null, "", rows.Sum(x => x.Revenue), rows.Sum(x => x.Expense), rows.Sum(x => x.Revenue - x.Expense) });
        return new(new("EÜR-Prüfauswertung", company, $"{year} · Eigene bestätigte Formularzuordnung; keine amtliche Meldedatei. Nicht zahlungswirksame Positionen und Jahresabgrenzungen ausdrücklich ergänzen.",
            ["Position", "Zuordnung", "Datum", "Quelle", "Betriebseinnahmen", "Betriebsausgaben", "Ergebnis"], resultRows), issues.Distinct().ToArray());
    }

    /// <summary>
    /// Lines are grouped by tax account, category and rate. The matching advance net and tax are
    /// spread over each group's accounts by cumulative rounding. Only the share not covered by
    /// advances is emitted, as credit lines.
    /// </summary>
    private static InvoiceJournalLine[] EuerComponents(BusinessCatalog data, SalesDocument d)
    {
        // Null advances count as none. Each advance id must match exactly one document.
        var advanceLines = (d.Advances ?? []).SelectMany(id => data.Documents.Single(x => x.Id == id).Lines).ToArray();
        var output = new List<InvoiceJournalLine>();
        foreach (var bucket in d.Lines.GroupBy(x => (x.TaxAccountId, x.Category, x.RateBasisPoints)))
        {
            var rows = advanceLines.Where(x => x.TaxAccountId == bucket.Key.TaxAccountId && x.Category == bucket.Key.Category && x.RateBasisPoints == bucket.Key.RateBasisPoints).ToArray();
            var allNet = bucket.Sum(x => x.Net); var allTax = bucket.Sum(x => x.Tax);
            decimal priorNet = 0, priorTax = 0;
            foreach (var accounts in bucket.GroupBy(x => x.AccountId))
            {
                var accountNet = accounts.Sum(x => x.Net); var accountTax = accounts.Sum(x => x.Tax);
                // For example, accounts A (net 60) and B (net 40) with advance net 50 get
                // round(30) - 0 = 30 and round(50) - 30 = 20, which leaves 30 and 20 to emit.
                var totalNet = allNet == 0 ? 0 : BusinessRules.Round(rows.Sum(x => x.Net) * (priorNet + accountNet) / allNet) - BusinessRules.Round(rows.Sum(x => x.Net) * priorNet / allNet);
                var totalTax = allTax == 0 ? 0 : BusinessRules.Round(rows.Sum(x => x.Tax) * (priorTax + accountTax) / allTax) - BusinessRules.Round(rows.Sum(x => x.Tax) * priorTax / allTax);
                priorNet += accountNet; priorTax += accountTax;
                // A remainder of zero or less adds no line. A positive tax remainder needs a tax
                // account, because .Value throws on null.
                if (accountNet > totalNet) output.Add(new(accounts.Key, 0, accountNet - totalNet));
                if (accountTax > totalTax) output.Add(new(bucket.Key.TaxAccountId!.Value, 0, accountTax - totalTax));
            }
        }
        return output.ToArray();
    }
}
