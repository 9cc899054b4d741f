/*
 * Checks a value against the current BusinessCatalog before it is written under a kind string and
 * an entity id. Each failed rule throws a DomainValidationException with a German user message.
 * ValidateSave dispatches on the kind and the value's runtime type together. Its rules mix field
 * checks handed to the rule classes, ownership checks against data.CompanyId, and duplicate checks
 * against the latest values or events stored for that kind. CheckAccounts is the shared helper
 * that confirms every referenced account is active and belongs to the current company.
 */
using System.Data;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    /// <summary>
    /// Returns normally only when every rule for the kind passes; id is the entity id the value
    /// will be stored under, which several cases compare against the value's own id or the company
    /// id.
    /// </summary>
    static void ValidateSave(BusinessCatalog data, Guid id, string kind, object value)
    {
        // A case matches only when both the kind string and the value's type fit, so a known kind
        // carrying the wrong type falls through to the default and is rejected.
        switch (kind)
        {
            case "payment-qr" when value is PaymentQrSettings item:
                // The BIC must already be in normalized form: a BIC that NormalizeBic would change
                // is rejected rather than being normalized silently.
                if (id != data.CompanyId || item.Bic != PaymentQrRules.NormalizeBic(item.Bic))
                    throw new DomainValidationException("Zahlungs-QR-Einstellung gehört zum aktuellen Mandanten; BIC normiert eingeben.");
                // Disabled settings need no bank data, so the profile lookup and the test payload
                // are skipped.
                if (!item.Enabled)
                    break;
                // The newest company profile supplies the account holder and IBAN; an empty
                // history means there is no bank connection to pair with the BIC.
                var source = data.CompanyHistory.LastOrDefault() ?? throw new DomainValidationException("Zuerst Unternehmensstammdaten mit Bankverbindung speichern.");
                // The built payload is discarded, so the call serves only to let Create reject the
                // holder, IBAN and BIC combination, using a fixed test amount and reference.
                _ = PaymentQrRules.Create(source.AccountHolder, source.Iban, item.Bic, 1m, "PRÜFUNG");
                break;
            case "payment-terms" when value is PaymentTerms item:
                PaymentTermRules.Validate(item);
                // Terms with no customer belong to the company and must be saved under the company
                // id; customer terms must be saved under that customer's id, and the customer must
                // be a Customer partner of this company.
                if (id != (item.CustomerId ?? data.CompanyId) || item.CustomerId is { } owner && !data.Invoices.Partners.Partners.Any(x => x.Id == owner && x.CompanyId == data.CompanyId && x.Role == PartnerRole.Customer))
                    throw new DomainValidationException("Zahlungsbedingungen gehören zum aktuellen Mandanten oder zu einem aktiven Kunden dieses Mandanten.");
                break;
            case "company-profile" when value is CompanyProfile item:
                AssuranceRules.Validate(item);
                var previousAssurance = data.CompanyHistory.LastOrDefault();
                // The version must follow the newest one exactly: with a last version of 3 only 4
                // passes, and with an empty history only 1. ValidFrom may equal the previous
                // ValidFrom but not precede it.
                if (id != data.CompanyId || item.Version != ((data.CompanyHistory.LastOrDefault()?.Version ?? 0) + 1) || previousAssurance is not null && item.ValidFrom < previousAssurance.ValidFrom)
                    throw new DomainValidationException("Aktuellen Stammdatenstand verwenden; Gültigkeit darf nicht vor dem letzten Stand liegen.");
                break;
            case "euer-payment-review" when value is EuerPaymentReview item:
                BusinessRules.Text(item.Evidence, 1000, "Nachweis der Jahresentscheidung", false);
                // The stored fingerprint must equal one recomputed from the current catalog for
                // the journal, so any later change to the payment or its history invalidates the
                // review. The journal must be posted and not reversed.
                if (item.Fingerprint != EuerHistory.Fingerprint(data, item.JournalId)
                    || !data.Invoices.Journal.Any(x => x.Journal.Id == item.JournalId && x.Journal.Posted && !x.Journal.Reversed)
                    || item.Year is < 2000 or > 9998)
                    throw new DomainValidationException("Zahlungs-/Historienstand wurde geändert. Jahresentscheidung neu prüfen.");
                // Rejects a journal and year that already have a review when no event exists under
                // the id being saved. A re-save under the same entity id passes.
                if (data.Latest<EuerPaymentReview>(kind).Any(x => x.JournalId == item.JournalId && x.Year == item.Year) && !data.Events.Any(x => x.Kind == kind && x.EntityId == id))
                    throw new DomainValidationException("Vorhandene Jahresentscheidung bearbeiten statt duplizieren.");
                break;
            case "euer-timing" when value is EuerTiming item:
                // The upper bound is one below the other year checks.
                if (item.TargetYear is < 2000 or > 9997)
                    throw new DomainValidationException("Gültiges EÜR-Zieljahr wählen.");
                // SingleOrDefault also throws if more than one journal carries the id.
                var paid = data.Invoices.Journal.SingleOrDefault(x => x.Journal.Id == item.JournalId)
                    ?? throw new DomainValidationException("Gespeicherte Zahlung auf betrieblichem Bank-/Kassenkonto wählen.");
                // An active timing is checked against the payment's journal date; withdrawing one
                // instead requires evidence text of up to 1000 characters.
                if (item.Active) AssuranceRules.ValidateTiming(item, paid.Journal.Date);
                else BusinessRules.Text(item.Evidence, 1000, "Aufhebungsnachweis der Jahresabgrenzung", false);
                // Duplicates are judged per journal alone, not per year, unlike the payment review
                // above.
                if (data.Latest<EuerTiming>(kind).Any(x => x.JournalId == item.JournalId) && !data.Events.Any(x => x.Kind == kind && x.EntityId == id))
                    throw new DomainValidationException("Vorhandene Jahresabgrenzung bearbeiten statt duplizieren.");
                break;
            case "article" when value is Article item:
                if (item.Id != id) throw new DomainValidationException("Artikelidentität stimmt nicht.");
                DocumentConvenienceRules.Validate(item);
                BusinessRules.Text(item.Number, 60, "Artikelnummer", false);
                // Article numbers are unique ignoring case, so "a-1" collides with "A-1"; the
                // article's own id is excluded so that re-saving it passes.
                if (data.Articles.Any(x => x.Id != id && string.Equals(x.Number, item.Number, StringComparison.OrdinalIgnoreCase))) throw new DomainValidationException("Artikelnummer ist bereits vergeben.");
                // A one-unit sales line is built from the article's fields, so the same line rules
                // and account checks used for documents apply to the article's price, rate and
                // accounts.
                SalesLine line = new(item.Description, 1m, item.Unit, item.Price, item.RateBasisPoints, item.Category, item.TaxNote, item.AccountId, item.TaxAccountId, null, null, null);
                BusinessRules.ValidateLine(line, false, false);
                // The purchase price is optional; when present it must pass the money check and be
                // zero or more.
                if (item.PurchasePrice is { } purchase) { BusinessRules.Money(purchase, false); if (purchase < 0) throw new DomainValidationException("Einkaufspreis darf nicht negativ sein."); }
                if (item.SupplierId is { } supplier && !data.Invoices.Partners.Partners.Any(x => x.Id == supplier && x.CompanyId == data.CompanyId && x.Role == PartnerRole.Supplier && x.IsActive))
                    throw new DomainValidationException("Aktiven Lieferanten auswählen.");
                // All three flags are false, so the accounts are checked as for an ordinary
                // outgoing line.
                CheckLineAccounts(data, [line], false, false, false);
                break;
            case "document" when value is SalesDocument item:
                BusinessRules.ValidateDocument(item);
                // Terms copied from a customer must belong to the document's partner; terms with
                // no customer are accepted for any partner.
                if (item.Terms?.CustomerId is { } termsCustomer && termsCustomer != item.PartnerId)
                    throw new DomainValidationException("Zahlungsbedingungen gehören zu einem anderen Kunden. Bedingungen erneut übernehmen.");
                // Only drafts pass. Every issue artifact must be empty, and the id must not belong
                // to an issued or cancelled document.
                if (!(item.Id == id && item.State == DocumentState.Draft && item.InvoiceId is null && item.JournalId is null && item.Pdf is null && item.EInvoiceXml is null && item.PaymentQr is null && item.TechnicalReport.Length == 0 && item.Recipient.Length == 0 && item.CancellationReason.Length == 0 && !data.Documents.Any(x => x.Id == id && x.State != DocumentState.Draft)))
                    throw new DomainValidationException("Nur einen offenen Entwurf bearbeiten. Ausgestellte Dokumente bleiben erhalten.");
                // Numbers are assigned at issue time; only incoming invoices arrive already
                // numbered.
                if (item.Kind is not SalesKind.Incoming && item.Number.Length > 0)
                    throw new DomainValidationException("Ausgangsnummer wird erst beim endgültigen Ausstellen vergeben.");
                Partner(data, item);
                // The source must be an offer, order or delivery note with the same partner as
                // this document.
                if (item.SourceId is { } sourceId && !data.Documents.Any(x => x.Id == sourceId && x.Kind is SalesKind.Offer or SalesKind.Order or SalesKind.Delivery && x.PartnerId == item.PartnerId))
                    throw new DomainValidationException("Ausgestelltes Angebot, Auftrag oder Lieferschein desselben Partners als Ursprung auswählen.");
                if (item.Advances is { Count: > 0 } && item.Kind is not SalesKind.FinalInvoice)
                    throw new DomainValidationException("Abschläge nur einer Schlussrechnung zuordnen.");
                // The original is looked up among the documents held in data.Invoices.
                if (item.OriginalDocumentId is { } original && !data.Invoices.Documents.Any(x => x.Id == original))
                    throw new DomainValidationException("Original fehlt oder gehört einem anderen Mandanten.");
                // The flags pass whether the document is incoming, whether it is an advance, and
                // whether its input tax is marked non-deductible, so the account check can apply
                // the matching rules.
                CheckLineAccounts(data, item.Lines, item.Kind is SalesKind.Incoming, item.Kind is SalesKind.Advance, item.Assurance?.NonDeductibleInputTax == true);
                break;
            case "series" when value is NumberSeries item:
                // Incoming invoices have no number series here. Next stays within 1 to 999,999.
                if (!Enum.IsDefined(item.Kind) || item.Kind is SalesKind.Incoming || item.Year is < 2000 or > 9998 || item.Next is < 1 or > 999_999)
                    throw new DomainValidationException("Gültigen Nummernkreis und nächste Nummer eingeben.");
                // The prefix is limited to 35 characters.
                BusinessRules.Text(item.Prefix, 35, "Präfix", false);
                // A series is identified by kind, year and prefix, with the prefix compared
                // ignoring case; an id that already has events of this kind counts as an edit and
                // passes.
                if (data.Latest<NumberSeries>(kind).Any(x => x.Kind == item.Kind && x.Year == item.Year && string.Equals(x.Prefix, item.Prefix, StringComparison.OrdinalIgnoreCase))
                    && !data.Events.Any(x => x.Kind == kind && x.EntityId == id))
                    throw new DomainValidationException("Nummernkreis besteht bereits.");
                break;
            case "booking-template" when value is BookingTemplate item:
                // A template needs 2 to 500 lines, must never have run, and takes an anchor day
                // from 0 to 31.
                if (id != item.Id || item.Lines.Count is < 2 or > 500 || item.LastRun is not null || item.AnchorDay is < 0 or > 31)
                    throw new DomainValidationException("Gültige neue Buchungsvorlage erforderlich.");
                // Saved templates are never changed in place, so a known id is refused even though
                // the value is otherwise valid.
                if (data.BookingTemplates.Any(x => x.Id == id)) throw new DomainValidationException("Vorlage ist bereits gespeichert; zum Ändern neue Vorlage anlegen und alte deaktivieren.");
                BusinessRules.Next(item.NextDate, item.IntervalMonths, 0);
                BusinessRules.Text(item.Name, 200, "Vorlage", false);
                BusinessRules.Text(item.DocumentPrefix, 50, "Belegpräfix", false);
                // The created entry is discarded; building one for the next run date makes the
                // journal's own rules check that the lines form a valid entry.
                JournalEntry.Create(data.CompanyId, item.NextDate, item.DocumentPrefix, item.Description, item.Lines, null);
                CheckAccounts(data, item.Lines.Select(x => x.AccountId));
                break;
            case "recurring" when value is RecurringInvoice item:
                // Only new recurring invoices pass: the id must match, the value must never have
                // run, and no stored recurring invoice may already use the id.
                if (id != item.Id || (item.LastRun is not null || data.Recurring.Any(x => x.Id == id)) || item.AnchorDay is < 0 or > 31)
                    throw new DomainValidationException("Neue wiederkehrende Vorlage erforderlich.");
                BusinessRules.Next(item.NextDate, item.IntervalMonths, 0);
                BusinessRules.Text(item.Name, 200, "Vorlage", false);
                // The source must be a stored document of kind Invoice.
                if (!data.Documents.Any(x => x.Id == item.SourceDraftId && x.Kind == SalesKind.Invoice))
                    throw new DomainValidationException("Rechnung als Vorlage auswählen.");
                break;
            case "finance" when value is FinanceSettings item:
                // Liquid accounts must not repeat, and every cash account must also be liquid:
                // with liquid [A, B], cash [B] passes while cash [C] fails.
                if (id != data.CompanyId || item.LiquidAccounts.Distinct().Count() != item.LiquidAccounts.Count || item.CashAccounts.Any(x => !item.LiquidAccounts.Contains(x))) throw new DomainValidationException("Kassen müssen zugleich liquide Konten sein.");
                // Every liquid account must satisfy IsFreeAssetAccount for at least one account in
                // the catalog.
                foreach (var accountId in item.LiquidAccounts) if (!data.Invoices.Accounts.Any(x => IsFreeAssetAccount(x, accountId, data))) throw new DomainValidationException("Aktives separates Bank-/Kassen-Aktivkonto auswählen.");
                break;
            case "opening" when value is CashOpening item:
                BusinessRules.Money(item.Amount, false); BusinessRules.Text(item.Evidence, 1000, "Nachweis zum Anfangsbestand", false);
                // Passing requires a non-negative amount, a set date, an id equal to the account
                // id, a configured cash account, and no cash close for that account on or after
                // the opening date; anything else falls through to the throw.
                if (item.Amount >= 0 && item.Date != default && id == item.AccountId && data.Finance.CashAccounts.Contains(item.AccountId) && !data.Latest<CashClose>("cash-close").Any(x => x.AccountId == item.AccountId && x.Date >= item.Date)) break;
                throw new DomainValidationException("Anfangsbestand vor dem ersten Kassenabschluss festlegen.");
            case "euer-mapping" when value is EuerMapping item:
                if (item.Year is < 2000 or > 9998 || !Enum.IsDefined(item.Treatment)) throw new DomainValidationException("Jahr und EÜR-Behandlung auswählen.");
                CheckAccounts(data, [item.AccountId]);
                BusinessRules.Text(item.Position, 40, "Formularposition", false);
                BusinessRules.Text(item.Description, 240, "Zuordnungsbeschreibung", false);
                // Only the latest event per entity of this kind counts; another entity holding the
                // same account and year conflicts.
                if (data.Events.Where(x => x.Kind == kind).GroupBy(x => x.EntityId).Select(x => x.Last()).Any(x => IsConflictingMapping(x, id, item))) throw new DomainValidationException("Für dieses Konto/Jahr besteht bereits eine Zuordnung.");
                break;
            case "euer-adjustment" when value is EuerAdjustment item:
                // Adjustments are limited to Receipt or Expense treatment and must be saved under
                // their own id.
                if (id != item.Id || item.Year is < 2000 or > 9998 || item.Treatment is not (EuerTreatment.Receipt or EuerTreatment.Expense))
                    throw new DomainValidationException("Jahr und Behandlung der Ergänzung prüfen.");
                BusinessRules.Money(item.Amount, false); BusinessRules.Text(item.Position, 40, "Formularposition", false); BusinessRules.Text(item.Description, 240, "Beschreibung", false); BusinessRules.Text(item.Evidence, 1000, "Nachweis", false);
                break;
            case "csv-profile" when value is CsvProfile item:
                if (id != item.Id) throw new DomainValidationException("Profilidentität stimmt nicht.");
                // The rest of the profile is checked by FlexibleBankCsv.Validate.
                FlexibleBankCsv.Validate(item);
                break;
            // Any kind not listed, or a listed kind carrying an unexpected type, cannot be written
            // through this path.
            default:
                throw new DomainValidationException("Dieser Vorgang darf nicht direkt geschrieben werden.");
        }
    }

    /// <summary>
    /// Duplicate ids are checked once each, and an empty sequence passes; the first id that is
    /// missing, inactive or owned by another company stops the check with a throw.
    /// </summary>
    internal static void CheckAccounts(BusinessCatalog data, IEnumerable<Guid> ids)
    {
        foreach (var id in ids.Distinct())
            if (!data.Invoices.Accounts.Any(x => x.Id == id && x.CompanyId == data.CompanyId && x.IsActive)) throw new DomainValidationException("Konto fehlt, ist inaktiv oder gehört einem anderen Mandanten.");
    }
}
