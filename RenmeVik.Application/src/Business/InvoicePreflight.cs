/*
 * Checks a sales or incoming document against the business catalog before it is issued, and
 * collects every finding instead of stopping at the first one. Check first validates the document
 * and the company profile that is valid on the document date. For kinds in the invoice range, it
 * then compares the saved assurance record with the current company, tax and partner versions.
 * Outgoing kinds also get checks on tax notes, account and tax-key assignments, tax periods,
 * payment QR data and the e-invoice format duty. Every finding is created as blocking, and Require
 * turns those findings into one exception.
 */
using RenmeVik.Application.Configuration;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Business;

public static class InvoicePreflight
{
    /// <summary>
    /// Returns the findings for document d. When issuedOn is given, it can only move the e-invoice
    /// obligation year later, because that year is the larger of the document year and the issue
    /// year.
    /// </summary>
    public static IReadOnlyList<CheckFinding> Check(
        BusinessCatalog data,
        SalesDocument d,
        DateOnly? issuedOn = null)
    {
        var results = new List<CheckFinding>();
        // Every finding added through this helper has its blocking flag set to true, so any result
        // of Check makes Require throw.
        void Block(string area, string text) => results.Add(new CheckFinding(area, text, true));
        // A document validation failure is recorded instead of rethrown, so the later checks still
        // run and report alongside it.
        try { BusinessRules.ValidateDocument(d); } catch (DomainValidationException e) { Block("Dokument", e.Message); }
        // Without a profile for the document date there is nothing to compare versions or tax
        // status against, so Check returns only the findings gathered so far.
        var company = data.ProfileOn(d.Date);
        if (company is null)
        {
            Block("Mandant", "Unternehmensstammdaten mit passender Gültigkeit fehlen.");
            return results;
        }
        try { AssuranceRules.Validate(company); }
        catch (DomainValidationException e) { Block("Mandant", e.Message); }
        // Kinds outside the enum range from Invoice to Incoming get only the document and company
        // checks above.
        if (d.Kind is not (>= SalesKind.Invoice and <= SalesKind.Incoming))
            return results;
        // The assurance holds the confirmations and version stamps saved by the invoice assistant.
        // Without it every later check lacks its reference, so they are skipped.
        var assurance = d.Assurance;
        if (assurance is null)
        {
            Block("Prüfung", "Rechnungsassistent vollständig durchlaufen und aktuellen Prüfstand speichern.");
            return results;
        }
        // A stamp that differs from the current version means the master data changed after the
        // assurance was saved.
        if (assurance.CompanyVersion != company.Version)
            Block("Mandant", "Unternehmensstammdaten wurden geändert. Aktuellen Stand erneut prüfen.");
        if (!assurance.RecipientChecked || !assurance.AccountsChecked)
            Block("Prüfung", "Empfänger und Kontierung ausdrücklich prüfen.");
        if (d.Kind == SalesKind.Incoming && !assurance.OriginalChecked)
            Block("Original", "Originalbeleg und Mandanten-/Lieferantenangaben ausdrücklich abgleichen.");
        // For incoming documents the tax date may not be before the receipt date or the service
        // end. For example, receipt on the 10th, service ending on the 12th and a tax date of the
        // 11th blocks.
        if (d.Kind == SalesKind.Incoming && (!assurance.ReceivedOn.HasValue ||
            assurance.ReceivedOn == default || assurance.TaxDate < assurance.ReceivedOn ||
            assurance.TaxDate < d.ServiceEnd))
            Block("Vorsteuerzeitpunkt", "Tatsächlichen Rechnungseingang angeben; im unterstützten Regelfall darf der Vorsteuerzeitpunkt nicht vor Rechnungseingang und Leistung liegen.");
        var tax = data.Tax;
        // A missing tax setup makes the null-conditional compare as not true, so no tax data,
        // unapproved data and a version mismatch all block the same way.
        if (tax?.Configuration.Approved != true || assurance.TaxVersion != tax.Version)
            Block("Steuer", "Aktueller freigegebener Steuerstand unter Kontenplan & Steuern fehlt oder wurde geändert.");
        if (d.Kind == SalesKind.Incoming && company.VatStatus == CompanyVatStatus.SmallBusiness
            && d.Tax > 0 && !assurance.NonDeductibleInputTax)
            Block("Vorsteuer", "Kleinunternehmer: ausgewiesene Lieferantensteuer als Bestandteil des Aufwands/Anschaffungswerts behandeln; kein Vorsteuerabzug.");
        // Each taxed incoming line needs an assignment for its account that is valid at the
        // service end. Its key must be an input-VAT key with the same rate and tax account, also
        // valid then. One finding is added per unmatched line.
        if (d.Kind == SalesKind.Incoming && !assurance.NonDeductibleInputTax && tax is not null)
            foreach (var line in d.Lines.Where(x => x.Tax > 0))
                if (!tax.Configuration.Assignments.Any(x => x.AccountId == line.AccountId &&
                    x.From <= d.ServiceEnd && x.Until >= d.ServiceEnd && tax.Configuration.Keys.Any(k =>
                    k.Code == x.Code && k.Category == TaxCategory.InputVat && k.RateBasisPoints == line.RateBasisPoints &&
                    k.TaxAccountId == line.TaxAccountId && k.From <= d.ServiceEnd && k.Until >= d.ServiceEnd)))
                    Block("Vorsteuer", "Vorsteuerposition passt nicht zur gültigen freigegebenen Konten-/Steuerzuordnung.");
        if (assurance.TaxDate == default || string.IsNullOrWhiteSpace(assurance.TaxEvidence))
            Block("Steuerzeitpunkt", "Steuerliches Datum und Begründung/Nachweis ergänzen.");
        // The partner must match the document's id, its exact stored version, and be active.
        // SingleOrDefault throws if more than one entry matches.
        var partner = data.Invoices.Partners.Partners.SingleOrDefault(x =>
            x.Id == d.PartnerId && x.Version == d.PartnerVersion && x.IsActive);
        if (partner is null)
            Block("Partner", "Aktuellen aktiven Kunden-/Lieferantenstand auswählen.");
        else if (new[] { partner.Profile.Street, partner.Profile.PostalCode, partner.Profile.City,
            partner.Profile.Country }.Any(string.IsNullOrWhiteSpace))
            Block("Partner", "Vollständige Anschrift fehlt.");
        if (d.Kind != SalesKind.Incoming)
        {
            if (data.PaymentQr.Enabled && PaymentQrRules.Supports(d.Kind))
            {
                // The open amount is the gross less the gross of each referenced advance, and an
                // id that is not found counts as zero. For example, gross 1,190 with one advance
                // of 595 leaves 595. A fully covered invoice skips the QR test.
                var open = d.Gross - (d.Advances ?? []).Sum(id =>
                    data.Documents.SingleOrDefault(x => x.Id == id)?.Gross ?? 0m);
                if (open > 0)
                    try { PaymentQrRules.Create(company.AccountHolder, company.Iban, data.PaymentQr.Bic, open, "VORSCHAU"); }
                    catch (DomainValidationException e) { Block("Zahlungs-QR", e.Message); }
            }
            // Advances take their tax status from the document date and other kinds from the
            // service end. If no profile covers that date, the document-date profile is used.
            var basis = (d.Kind == SalesKind.Advance ? d.Date : d.ServiceEnd);
            var taxCompany = data.ProfileOn(basis) ?? company;
            // A different profile at the tax date blocks only when the assurance has not stamped
            // that profile's version as reviewed.
            if (taxCompany.Version != company.Version && assurance.TaxCompanyVersion != taxCompany.Version)
                Block("Steuerstatus", "Für den Leistungszeitpunkt gilt ein anderer Unternehmens-/Steuerstatus. Diesen Stand ausdrücklich erneut prüfen.");
            if (d.Sender != company.Sender)
                Block("Absender", "Absender aus den aktuellen strukturierten Mandantenstammdaten übernehmen.");
            // Any partner whose normalized country is not DE blocks.
            if (partner is not null && AssuranceRules.Country(partner.Profile.Country) != "DE")
                Block("Steuerfall", "Auslandsumsätze benötigen eine gesonderte steuerliche Fallbehandlung; kein automatischer Inlandsfall.");
            foreach (var l in d.Lines)
            {
                // Under small-business status each line needs zero tax and rate, the exempt
                // category, and a note containing the § 19 reference, matched ordinally and
                // case-sensitively.
                if (taxCompany.VatStatus == CompanyVatStatus.SmallBusiness)
                {
                    if (l.Tax != 0 || l.RateBasisPoints != 0 || l.Category != TaxCategory.Exempt ||
                        !l.TaxNote.Contains("§ 19", StringComparison.Ordinal))
                        Block("Kleinunternehmer", "Steuerfreie Position ohne Umsatzsteuerausweis und mit Hinweis auf § 19 UStG erforderlich.");
                }
                if (taxCompany.VatStatus == CompanyVatStatus.Regular && l.TaxNote.Contains("§ 19", StringComparison.Ordinal))
                    Block("Steuertext", "Kleinunternehmerhinweis widerspricht dem bestätigten Steuerstatus.");
                if (l.Category is TaxCategory.Exempt or TaxCategory.OutsideScope &&
                    string.IsNullOrWhiteSpace(l.TaxNote))
                    Block("Steuertext", "Befreiungs-/Nichtsteuerbarkeitsgrund fehlt.");
                if (taxCompany.VatStatus == CompanyVatStatus.Regular &&
                    l.Category == TaxCategory.OutputVat && tax is not null)
                {
                    var valid = tax.Configuration.Assignments.Where(x =>
                        x.AccountId == l.AccountId &&
                        x.From <= d.ServiceEnd && x.Until >= d.ServiceEnd).ToArray();
                    // Advances skip this match. Other kinds need an assignment and key valid at
                    // the service end with the same category and rate. Either both the key and the
                    // line lack a tax account, or both name the same one.
                    if (d.Kind != SalesKind.Advance && !valid.Any(x =>
                        tax.Configuration.Keys.Any(k =>
                            k.Code == x.Code && k.From <= d.ServiceEnd && k.Until >= d.ServiceEnd &&
                            k.Category == l.Category && k.RateBasisPoints == l.RateBasisPoints &&
                            ((k.TaxAccountId is null) == (l.TaxAccountId is null)) &&
                            (k.TaxAccountId is null || k.TaxAccountId == l.TaxAccountId))))
                        Block("Kontierung", "Positionskonto, Steuerart, Satz und Steuerkonto müssen zur gültigen freigegebenen Konten-/Steuerzuordnung passen.");
                }
            }
            // The period is looked up at the same basis date as the tax status. Overlapping
            // periods make SingleOrDefault throw, and a missing tax setup yields null and blocks.
            var taxPeriod = tax?.Configuration.Periods.SingleOrDefault(x =>
                x.From <= (d.Kind == SalesKind.Advance ? d.Date : d.ServiceEnd) &&
                x.Until >= (d.Kind == SalesKind.Advance ? d.Date : d.ServiceEnd));
            if (taxPeriod is null)
                Block("Steuerzeitpunkt", "Soll-/Ist-Zeitraum für Leistung/Anforderung fehlt.");
            if (d.Kind != SalesKind.Advance && taxPeriod?.Method == TaxationMethod.Agreed && assurance.TaxDate != d.ServiceEnd)
                Block("Steuerzeitpunkt", "Im unterstützten Soll-Regelfall muss das steuerliche Datum dem Leistungsdatum entsprechen.");
            if (d.Kind != SalesKind.Advance && taxPeriod?.Method == TaxationMethod.Received &&
                assurance.TaxDate != d.ServiceEnd)
                Block("Steuerzeitpunkt", "Bei Ist-Versteuerung hier das Leistungsdatum als Bezug angeben; tatsächliche Steuerzeitpunkte entstehen aus den bestätigten Zahlungszuordnungen.");
            // A separate deferred tax account is needed when positive tax falls due later. That is
            // the case under the received method, or when the service end differs from the posting
            // date.
            if (d.Kind != SalesKind.Advance &&
                (taxPeriod?.Method == TaxationMethod.Received || d.ServiceEnd != d.EffectivePostingDate) &&
                d.Tax > 0 && assurance.DeferredTaxAccount is null)
                Block("Steuerkonto", "Für noch nicht fällige/zeitlich getrennte Umsatzsteuer ein gesondertes Verbindlichkeitskonto wählen; Zahlung/Leistung später nachweisen.");
            // The deferred account must exist, be active and be a liability. It must not be a
            // partner's personal account or be used by any line as a revenue or tax account.
            if (assurance.DeferredTaxAccount is { } deferred && (!data.Invoices.Accounts.Any(x => x.Id == deferred &&
                x.IsActive && x.Type == AccountType.Liability) ||
                data.Invoices.Partners.PersonalAccounts.Any(x => x.AccountId == deferred) ||
                d.Lines.Any(x => x.AccountId == deferred || x.TaxAccountId == deferred)))
                Block("Steuerkonto", "Gesondertes aktives Verbindlichkeitskonto für noch nicht fällige Umsatzsteuer wählen; kein Kunden-/Lieferantenkonto.");
            if (!Enum.IsDefined(assurance.Output))
                Block("Ausgabe", "Ausgabeformat wählen.");
            if (assurance.ExemptSection4No8To29 &&
                (!d.Lines.All(x => x.Category == TaxCategory.Exempt) ||
                string.IsNullOrWhiteSpace(assurance.FormatEvidence)))
                Block("E-Rechnung", "Ausnahme nach § 4 Nr. 8–29 nur bei ausschließlich passenden steuerfreien Umsätzen mit gesondertem Nachweis bestätigen.");
            // Because && binds tighter than ||, the confirmed all-exempt case with evidence is a
            // third alternative beside small-business status and a gross of at most 250.
            var simplified = (taxCompany.VatStatus == CompanyVatStatus.SmallBusiness ||
                d.Gross <= 250m) || assurance.ExemptSection4No8To29 &&
                d.Lines.All(x => x.Category == TaxCategory.Exempt) &&
                assurance.FormatEvidence.Length > 0;
            var obligationYear = Math.Max(d.Date.Year, (issuedOn ?? d.Date).Year);
            var applicationYear = d.Kind == SalesKind.Advance ? obligationYear : d.ServiceEnd.Year;
            // The threshold is true while the transition rules still accept a non-structured
            // format. The last transition year passes only with a confirmed prior-year turnover
            // from 0 to 800,000 inclusive, and a null turnover fails. For example, service and
            // issue in that year with turnover 500,000 passes, but issuing the next year fails.
            var threshold = applicationYear < 2025 ||
                applicationYear <= 2026 && obligationYear <= 2026 ||
                applicationYear == 2027 && obligationYear <= 2027 &&
                assurance.PreviousYearTurnover is >= 0 and <= 800000m;
            // Choosing Zugferd clears this block. Only confirmed domestic B2B cases that are
            // neither simplified nor covered by the threshold reach it.
            var mandatory = assurance.DomesticB2B && !simplified && !threshold &&
                assurance.Output != InvoiceOutput.Zugferd;
            if (mandatory)
                Block("E-Rechnung", "Für diesen bestätigten B2B-Fall ist ein strukturiertes Endformat erforderlich.");
            if (assurance.Output == InvoiceOutput.Pdf && !assurance.RecipientConsent)
                Block("Ausgabe", "Zustimmung des Empfängers zum sonstigen elektronischen PDF-Format bestätigen.");
            if (assurance.Output == InvoiceOutput.Zugferd &&
                (!assurance.DomesticB2B || simplified) && !assurance.RecipientConsent)
                Block("Ausgabe", "Bei freiwilliger strukturierter elektronischer Rechnung außerhalb der gesetzlichen B2B-Pflicht die Empfängerzustimmung bestätigen.");
            if (assurance.PreviousYearTurnover is < 0)
                Block("Ausgabe", "Vorjahresumsatz darf nicht negativ sein.");
            if (assurance.Output == InvoiceOutput.Zugferd)
            {
                // Each unit is normalized by AssuranceRules.Unit and must be one of these codes.
                foreach (var l in d.Lines)
                    if (!new[] { "C62", "HUR", "DAY", "KGM", "LTR", "MTR", "MTK", "MTQ", "MON", "ANN", "SET" }.Contains(AssuranceRules.Unit(l.Unit)))
                        Block("E-Rechnung", "Unterstützte strukturierte Einheit wählen, z. B. Stück/C62 oder Stunde/HUR.");
                // Within each category and rate group, the rounded net sum times basis points over
                // 10,000 must equal the summed line taxes. For example, nets of 100.00 and 50.00
                // at 1900 give 28.50, which matches line taxes of 19.00 and 9.50.
                foreach (var g in d.Lines.GroupBy(x => (x.Category, x.RateBasisPoints)))
                    if (BusinessRules.Round(g.Sum(x => x.Net) * g.Key.RateBasisPoints / 10000m) !=
                        g.Sum(x => x.Tax))
                        Block("E-Rechnung", "Steuergruppenrundung und Positionssummen stimmen nicht überein.");
            }
        }
        // Duplicates, such as per-line repeats, are removed according to CheckFinding's equality.
        return results.Distinct().ToArray();
    }
    public static void Require(
        BusinessCatalog data,
        SalesDocument d,
        DateOnly? issuedOn = null)
    {
        // Each blocking finding becomes an "area: message" line, and the lines are joined with
        // newlines into one exception. Nothing is thrown when the list is empty.
        var first = Check(data, d, issuedOn).Where(x => x.Blocking).Select(x => x.Area + ": " + x.Message).ToArray();
        if (first.Length != 0) throw new DomainValidationException(string.Join("\n", first));
    }
}
