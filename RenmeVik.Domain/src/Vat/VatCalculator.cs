/*
 * Validates reviewed VAT data and turns it into a prepared advance return for one month or
 * quarter. Calculate is the entry point: it checks settings, policy coverage and review
 * completeness, then runs ValidateReview on every journal, which uses the Text and Money guards
 * for each assignment. In-period assignments become evidence rows and are summed per code. Those
 * sums yield per-field tax values, warnings and the final payable or refundable result. Any rule
 * breach throws DomainValidationException, so no partial result is returned.
 */
using RenmeVik.Domain.Configuration;
namespace RenmeVik.Domain.Vat;

public static class VatCalculator
{
    public static void Text(string? text, int maximum = 1000)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text.Any(char.IsControl)) throw new DomainValidationException($"Prüfvermerk: 1 bis {maximum} Zeichen ohne Steuerzeichen erforderlich.");
    }
    public static void Money(decimal amount)
    {
        // The upper bound is long.MaxValue expressed in cents, so every accepted amount fits a
        // 64-bit whole-cent integer; zero and sub-cent values such as 1.005 are rejected.
        if (amount == 0m || decimal.Round(amount, 2) != amount || Math.Abs(amount) > 92233720368547758.07m) throw new DomainValidationException("Centgenauer Teilbetrag ungleich null im INTEGER-Centbereich erforderlich.");
    }
    public static (DateOnly From, DateOnly Until) Period(int year, VatFrequency frequency, int code)
    {
        // The returned form is discarded; the call only runs the year lookup ahead of the period
        // checks.
        VatForm.ForYear(year);
        if (!Enum.IsDefined(frequency) || frequency == VatFrequency.Monthly && (code is < 1 or > 12) || frequency == VatFrequency.Quarterly && (code is < 1 or > 4)) throw new DomainValidationException("Gültigen Monat (1–12) oder gültiges Quartal (1–4) auswählen.");
        // Quarters map to their first month by (code - 1) * 3 + 1, so quarterly code 3 gives
        // months 7 to 9, returning 1 July to 30 September.
        int first = frequency == VatFrequency.Monthly ? code : (code - 1) * 3 + 1; int last = frequency == VatFrequency.Monthly ? first : first + 2;
        // DaysInMonth makes the end date follow leap years, so monthly code 2 in 2024 ends on 29
        // February.
        return (new DateOnly(year, first, 1), new DateOnly(year, last, DateTime.DaysInMonth(year, last)));
    }
    public static void ValidateReview(Guid company, VatJournal journal, VatReview review, VatPolicy policy, IReadOnlyList<VatJournal> journals, IReadOnlyList<VatPaymentProof> payments)
    {
        VatForm form = VatForm.ForYear(review.Year); Text(review.Note);
        // A review must either be excluded with no assignments or not excluded with at least one,
        // which the equality comparison enforces.
        if (journal.CompanyId != company || review.JournalId != journal.Id || review.PolicyVersion != policy.Version || !policy.Approved || review.Version < 1 || review.Excluded == (review.Assignments.Count > 0) || review.Assignments.Count > 2000) throw new DomainValidationException("Prüfung benötigt den aktuellen freigegebenen Steuerstand, denselben Mandanten und vollständige Zuordnung oder ausdrücklichen Ausschluss.");
        foreach (VatAssignment row in review.Assignments)
        {
            VatField field = form.Field(row.Code); Text(row.Evidence); Money(row.Amount);
            VatLine source = journal.Lines.SingleOrDefault(x => x.Position == row.SourcePosition) ?? throw new DomainValidationException("Quellposition fehlt.");
            // DebitPositive decides which side counts as positive, so the assignment sign must
            // match the natural direction of the chosen field.
            decimal sourceAmount = field.DebitPositive ? source.Debit - source.Credit : source.Credit - source.Debit;
            if (row.TaxDate.Year != review.Year || sourceAmount == 0m || Math.Sign(sourceAmount) != Math.Sign(row.Amount) || Math.Abs(row.Amount) > Math.Abs(sourceAmount)) throw new DomainValidationException("Kennzahlenrichtung, Teilbetrag oder steuerliches Datum passen nicht zur Quellzeile oder zum gewählten UStVA-Jahr.");
            // SingleOrDefault also throws if two policy ranges overlap the tax date.
            var method = policy.Methods.SingleOrDefault(x => x.From <= row.TaxDate && row.TaxDate <= x.Until) ?? throw new DomainValidationException("Soll-/Ist-Einstellung für den steuerlichen Zeitpunkt fehlt.");
            if (row.PaymentJournalId is { } proofId)
            {
                // The proof must fall on the tax date itself and be neither reversed nor a
                // reversal entry.
                var proof = journals.SingleOrDefault(x => x.Id == proofId && x.CompanyId == company && x.BookingDate == row.TaxDate && !x.Reversed && x.ReversesId is null) ?? throw new DomainValidationException("Zahlungsnachweis benötigt eine nicht stornierte Originalbuchung desselben Mandanten mit passendem Datum.");
                if (proof.Id == journal.Id) throw new DomainValidationException("Zahlungsnachweis muss eine separate Journalbuchung sein.");
            }
            if (field.OutputTiming && method.Method == TaxationMethod.Received && row.PaymentJournalId is null) throw new DomainValidationException("Ist-Versteuerung: Ausgangsumsatz benötigt zusätzlich eine passende Zahlungsbuchung als Nachweis. Teilbetrag/Zeitpunkt fachlich bestätigen.");
            // Under cash-basis (Received) taxation, an output field needs both a payment journal
            // and an open-item allocation linking that payment to this invoice journal.
            if (field.OutputTiming && method.Method == TaxationMethod.Received && row.PaymentJournalId is not null && !payments.Any(p => p.InvoiceJournalId == journal.Id && p.PaymentJournalId == row.PaymentJournalId)) throw new DomainValidationException("Ist-Nachweis benötigt eine aktive OP-Zahlungszuordnung zur erfassten Ursprungsrechnung. Keine beliebige Journalbuchung verwenden.");
        }
        // For non-information fields, absolute amounts per source line are pooled. Example: a line
        // with debit 119 accepts 100 plus 19, but a further 10 makes 129 and throws.
        if (review.Assignments.Where(x => !form.Field(x.Code).Information).GroupBy(x => x.SourcePosition).Any(g => g.Sum(x => Math.Abs(x.Amount)) > journal.Lines.Where(x => x.Position == g.Key).Sum(x => x.Debit + x.Credit))) throw new DomainValidationException("Quellzeile wurde über mehrere Zuordnungen überbelegt.");
        // Information fields are grouped per line and code, so each such code may reuse the full
        // line amount independently of the others.
        if (review.Assignments.Where(x => form.Field(x.Code).Information).GroupBy(x => new { x.SourcePosition, x.Code }).Any(g => g.Sum(x => Math.Abs(x.Amount)) > journal.Lines.Where(x => x.Position == g.Key.SourcePosition).Sum(x => x.Debit + x.Credit))) throw new DomainValidationException("Ergänzende Angabe / Kontrollsteuer überbelegt die Quellzeile.");
        // Cash-basis output amounts per payment journal may not exceed the allocated payment total
        // for this invoice.
        if (review.Assignments.Where(x => form.Field(x.Code).OutputTiming && policy.Methods.Any(p => p.From <= x.TaxDate && x.TaxDate <= p.Until && p.Method == TaxationMethod.Received)).GroupBy(x => x.PaymentJournalId).Any(g => g.Sum(x => Math.Abs(x.Amount)) > payments.Where(p => p.InvoiceJournalId == journal.Id && p.PaymentJournalId == g.Key).Sum(p => p.Amount))) throw new DomainValidationException("Teilbemessungsgrundlagen überschreiten bereits den nachgewiesenen Zahlungsbruttobetrag. Nettoaufteilung weiterhin fachlich prüfen.");
    }
    public static VatResult Calculate(VatInput input, int period, bool amendment)
    {
        VatSettings settings = input.Settings; Text(settings.ReviewNote);
        VatForm form = VatForm.ForYear(settings.Year); (DateOnly from, DateOnly until) = Period(settings.Year, settings.Frequency, period);
        if (settings.PolicyVersion != input.Policy.Version || !input.Policy.Approved) throw new DomainValidationException("Jahreseinstellungen auf den aktuellen freigegebenen Steuerstand beziehen.");
        // Every single day of the period needs exactly one method, so gaps and overlaps both fail.
        for (DateOnly date = from; date <= until; date = date.AddDays(1)) if (input.Policy.Methods.Count(x => x.From <= date && date <= x.Until) != 1) throw new DomainValidationException("Für den Voranmeldungszeitraum fehlt eine lückenlose eindeutige Soll-/Ist-Konfiguration.");
        // The count checks demand one review per journal with no duplicate journal ids; a review
        // pointing at an unknown journal makes Single below throw.
        if (input.Reviews.Count != input.Journals.Count || input.Reviews.Select(x => x.JournalId).Distinct().Count() != input.Journals.Count || input.Reviews.Any(x => x.Year != settings.Year)) throw new DomainValidationException($"Alle relevanten Journalbuchungen müssen für {settings.Year} ausdrücklich geprüft oder begründet ausgeschlossen sein.");
        var evidence = new List<VatEvidence>();
        foreach (VatJournal journal in input.Journals)
        {
            VatReview review = input.Reviews.Single(x => x.JournalId == journal.Id); ValidateReview(input.CompanyId, journal, review, input.Policy, input.Journals, input.Payments);
            // Assignments dated outside the period were still validated above but contribute no
            // evidence.
            foreach (VatAssignment row in review.Assignments.Where(x => x.TaxDate >= from && x.TaxDate <= until)) evidence.Add(new VatEvidence(journal.Id, journal.Number, review.Version, row.SourcePosition, journal.Lines.Single(x => x.Position == row.SourcePosition).AccountId, journal.Lines.Single(x => x.Position == row.SourcePosition).AccountNumber, row.Code, row.TaxDate, row.Amount, row.PaymentJournalId, row.Evidence));
        }
        var totals = evidence.GroupBy(x => x.Code).ToDictionary(x => x.Key, x => x.Sum(r => r.Amount));
        var values = new List<VatValue>(); var warnings = new List<string>();
        // Codes starting with T hold booked control tax; they are read only as the booked value of
        // their base field.
        foreach (VatField field in form.Fields.Where(x => !x.Code.StartsWith('T')))
        {
            // Example: source 1234.56 with WholeEuros and 1900 basis points gives basis 1234 and
            // tax 234.46, rounded away from zero.
            decimal source = totals.GetValueOrDefault(field.Code); decimal basis = field.WholeEuros ? decimal.Truncate(source) : source; decimal calculated = field.RateBasisPoints == 0 ? 0m : decimal.Round(basis * field.RateBasisPoints / 10000m, 2, MidpointRounding.AwayFromZero);
            decimal? booked = field.RateBasisPoints > 0 && totals.ContainsKey("T" + field.Code) ? totals["T" + field.Code] : null; decimal? diff = booked is null ? null : booked - calculated;
            // The pattern skips both null and zero differences, so only a real mismatch warns.
            if (diff is not 0m and not null) warnings.Add($"Kz{field.Code}: gebuchte Kontrollsteuer {booked:0.00} EUR, rechnerische Steuer aus voller EUR-Grundlage {calculated:0.00} EUR, Differenz {diff:0.00} EUR – fachlich prüfen.");
            if (field.RateBasisPoints > 0 && source != 0m && booked is null) warnings.Add($"Kz{field.Code}: kein gebuchter Steuerkontrollwert zugeordnet.");
            values.Add(new VatValue(field.Code, field.Label, source, basis, calculated, booked, diff));
        }
        // Each pair is a basis code and its tax code; a non-zero basis with a zero tax total is
        // rejected.
        foreach ((string basis, string tax) in new[] { ("35", "36"), ("76", "80"), ("95", "98"), ("94", "96"), ("46", "47"), ("73", "74"), ("84", "85") })
            if (totals.GetValueOrDefault(basis) != 0m && totals.GetValueOrDefault(tax) == 0m) throw new DomainValidationException($"Kz{basis} benötigt den ausdrücklich zugeordneten Steuerbetrag Kz{tax}.");
        if (totals.GetValueOrDefault("39") != 0m && until.Month != 12) throw new DomainValidationException("Kz39 nur im Dezember/Q4 dieser Fassung. Unterjährige Sonderfälle gesondert prüfen.");
        // Zero-rate output fields add their totals directly; 65 and 69 are left out here and added
        // as reverseTax instead.
        decimal output = values.Sum(x => x.Tax) + form.Fields.Where(x => x.Effect == 1 && x.RateBasisPoints == 0 && x.Code != "65" && x.Code != "69").Sum(x => totals.GetValueOrDefault(x.Code));
        decimal inputTax = form.Fields.Where(x => x.Effect == -1 && x.Code != "39").Sum(x => totals.GetValueOrDefault(x.Code));
        // Example: output 234.46, input 100, reverse 0 and correction 0 give 134.46.
        decimal reverseTax = totals.GetValueOrDefault("65") + totals.GetValueOrDefault("69"); decimal correction = totals.GetValueOrDefault("39"); decimal result = output - inputTax + reverseTax - correction;
        if (Math.Abs(result) > 92233720368547758.07m) throw new DomainValidationException("Vorbereitung überschreitet den Centwertebereich.");
        // Intermediate values are checked against the same cent range as the result, so none
        // overflows a cent integer downstream.
        if (values.Any(x => new[] { x.SourceAmount, x.DeclaredAmount, x.Tax, x.BookedTax ?? 0m, x.Difference ?? 0m }.Any(v => Math.Abs(v) > 92233720368547758.07m)) || new[] { output, inputTax, reverseTax, correction }.Any(v => Math.Abs(v) > 92233720368547758.07m)) throw new DomainValidationException("Kennzahlensumme überschreitet den Centwertebereich.");
        // The amendment flag is passed through unchanged and does not affect the calculation.
        return new VatResult(form.Rules, settings.Year, period, from, until, settings.Frequency, amendment, values, evidence, output, inputTax, reverseTax, correction, result, warnings);
    }
}
