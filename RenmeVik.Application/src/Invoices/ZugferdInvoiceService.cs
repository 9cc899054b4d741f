/*
 * Builds a ZUGFeRD e-invoice from a stored outgoing invoice and exports its PDF only while the
 * inputs are unchanged. PreviewAsync loads the company's invoice catalog and runs Prepare, which
 * checks the extra e-invoice options against the stored invoice and builds German text fields. It
 * then has IZugferdInvoiceFiles generate the PDF, XML and report from a copied template. The
 * preview records the catalog revision, a hash of the prepared data and a hash of the template.
 * ExportAsync rebuilds the data from the preview's own inputs and writes the stored PDF only when
 * all three values still match, so a preview must come first.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
namespace RenmeVik.Application.Invoices;
public sealed class ZugferdInvoiceService
{
    private readonly InvoiceService _invoices;
    private readonly IZugferdInvoiceFiles _files;
    public ZugferdInvoiceService(InvoiceService invoices, IZugferdInvoiceFiles files) { _invoices = invoices; _files = files; }
    public async Task<ZugferdPreview> PreviewAsync(Guid company, Guid invoice, InvoiceDocumentOptions document, ZugferdOptions options, ReadOnlyMemory<byte> template, CancellationToken ct = default)
    {
        // Copies the lines into a fresh read-only array, so later edits to the caller's list
        // cannot change the options kept in the preview and prepared again on export.
        options = options with { Lines = Array.AsReadOnly(options.Lines.ToArray()) };
        var catalog = await _invoices.LoadAsync(company, ct);
        var data = Prepare(catalog, company, invoice, document, options);
        // The template bytes are copied once; the same copy is passed to generation and hashed, so
        // the stored hash describes exactly the bytes used.
        var frozenTemplate = template.ToArray();
        var generated = await _files.GenerateAsync(data, frozenTemplate, ct);
        // Accepts only a PDF of 100 bytes to 20 MiB, XML of 100 bytes to 8 MiB and a non-blank
        // report; a 50-byte XML, for example, stops the preview with no output.
        if (generated.Pdf.Length < 100 || generated.Pdf.Length > 20 * 1024 * 1024 || generated.Xml.Length < 100 || generated.Xml.Length > 8 * 1024 * 1024 || string.IsNullOrWhiteSpace(generated.Report)) throw new InvalidDataException("Unvollständige ZUGFeRD-Prüfung; keine Ausgabe.");
        return new(company, invoice, catalog.Revision, document, options, data.Fields["Dokumenttext"], SourceHash(data), ZugferdPreview.Hash(frozenTemplate), generated);
    }
    public async Task ExportAsync(ZugferdPreview preview, string path, ReadOnlyMemory<byte> template, CancellationToken ct = default)
    {
        var catalog = await _invoices.LoadAsync(preview.CompanyId, ct);
        // Prepare runs every check again, so an export can also fail with any of its validation
        // errors if the stored data changed.
        var data = Prepare(catalog, preview.CompanyId, preview.InvoiceId, preview.Document, preview.Options);
        // Any one mismatch of revision, prepared-data hash or template hash throws before anything
        // is written.
        if (catalog.Revision != preview.Revision || SourceHash(data) != preview.SourceHash || ZugferdPreview.Hash(template.Span) != preview.TemplateHash) throw new DomainValidationException("Rechnungsstand oder Vorlage geändert. ZUGFeRD-Vorschau erneut erstellen und prüfen.");
        // Writes the PDF held in the preview; nothing is generated again here.
        await _files.WriteNewAsync(path, preview.CopyPdf(), ct);
    }
    /// <summary>
    /// The whole ZugferdData (invoice, original, document, options and fields) is serialized to
    /// JSON before hashing, so a change in any of them changes the hash.
    /// </summary>
    private static string SourceHash(ZugferdData data) => ZugferdPreview.Hash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data)));
    /// <summary>
    /// Public and static; it reads only the given catalog and arguments and returns the data with a
    /// rewritten document, a normalized IBAN and the text fields.
    /// </summary>
    public static ZugferdData Prepare(InvoiceCatalog catalog, Guid company, Guid id, InvoiceDocumentOptions document, ZugferdOptions options)
    {
        if (options.InvoiceNote == null) throw new DomainValidationException("Bemerkung darf nicht null sein.");
        BusinessRules.Text(options.InvoiceNote, 2000, "E-Rechnungsbemerkung", true);
        // The invoice must match both id and company; more than one match makes SingleOrDefault
        // throw.
        var invoice = catalog.Invoices.SingleOrDefault(x => x.Id == id && x.CompanyId == company) ?? throw new DomainValidationException("Gespeicherte Ausgangsrechnung auswählen.");
        // Rejects text that is blank, longer than max or contains any control character, so
        // "Hauptstr. 1\n" fails.
        void Required(string text, int max, string label)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > max || text.Any(char.IsControl)) throw new DomainValidationException(label + ": vollständig laut Original ergänzen.");
        }
        // The result is discarded here; the same field build runs again further down, after the
        // document has been rewritten.
        InvoiceDocumentService.Fields(catalog, company, id, document);
        Required(options.SellerStreet, 240, "Absenderstraße");
        Required(options.SellerPostalCode, 20, "Absender-PLZ");
        Required(options.SellerCity, 120, "Absenderort");
        // Each code must be exactly two upper-case letters A to Z; null is treated as empty and
        // fails, and so does "de".
        foreach (var country in new[] { options.SellerCountry, options.BuyerCountry })
            if (!System.Text.RegularExpressions.Regex.IsMatch(country ?? "", "^[A-Z]{2}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new DomainValidationException("Ländercodes zweistellig gemäß ISO 3166-1 eingeben, zum Beispiel DE.");
        // The recipient comes from the partner profile stored with the invoice and is only
        // checked, never replaced by option values.
        var recipient = invoice.Partner.Profile;
        Required(recipient.Street, 240, "Historische Empfängerstraße");
        Required(recipient.PostalCode, 20, "Historische Empfänger-PLZ");
        Required(recipient.City, 120, "Historischer Empfängerort");
        // A service date is required; an end date is optional but may not fall before it, while an
        // equal one passes.
        if (options.ServiceDate == default || (options.ServiceUntil.HasValue && options.ServiceUntil < options.ServiceDate)) throw new DomainValidationException("Gültiges Leistungsdatum oder einen aufsteigenden Leistungszeitraum laut Original ergänzen.");
        // These six values may be empty but not null, at most 200 characters, with no control
        // characters.
        foreach (var text in new[] { options.SellerTaxNumber, options.BuyerReference, options.Iban, options.AccountName, options.SellerIdentifier, options.CustomerOrderNumber })
            if (text is null || text.Length > 200 || text.Any(char.IsControl)) throw new DomainValidationException("Zusatzangaben: Länge und Sonderzeichen prüfen.");
        // Either a sender VAT ID or a seller identifier must be present.
        if (string.IsNullOrEmpty(document.SenderVatId) && string.IsNullOrWhiteSpace(options.SellerIdentifier)) throw new DomainValidationException("Ohne Absender-USt-IdNr. ist eine Absenderkennung laut Original oder Vereinbarung mit dem Empfänger erforderlich.");
        // Each VAT ID that is set needs two upper-case letters and then 2 to 38 letters or digits,
        // e.g. "DE123456789".
        foreach (var value in new[] { document.SenderVatId, recipient.VatId }.Where(x => !string.IsNullOrEmpty(x)))
            if (!System.Text.RegularExpressions.Regex.IsMatch(value!, "^[A-Z]{2}[A-Za-z0-9]{2,38}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new DomainValidationException("USt-IdNr. laut Original einschließlich Länderkürzel prüfen. Historische Empfängerdaten werden nicht still ersetzt.");
        // Options are matched to stored lines by index, so the counts must be equal.
        if (options.Lines == null || options.Lines.Count != invoice.Lines.Count) throw new DomainValidationException("Mengen, Einheiten und Einzelpreise für jede gespeicherte Position ergänzen.");
        var supportedUnits = new[] { "C62", "HUR", "DAY", "KGM", "LTR", "MTR", "MTK", "MTQ", "MON", "ANN", "SET" };
        for (var index = 0; index < invoice.Lines.Count; index++)
        {
            var line = invoice.Lines[index];
            var lineOptions = options.Lines[index];
            // Quantity and price must be positive, capped and have at most six decimals; quantity
            // 2.5 at price 40.004 gives 100.01, which must equal the stored net.
            if (lineOptions.Quantity <= 0 || lineOptions.Quantity > 1_000_000_000 || lineOptions.Quantity != decimal.Round(lineOptions.Quantity, 6) || lineOptions.UnitPrice <= 0 || lineOptions.UnitPrice > 1_000_000_000_000 || lineOptions.UnitPrice != decimal.Round(lineOptions.UnitPrice, 6) || !Array.Exists(supportedUnits, x => x == lineOptions.UnitCode) || decimal.Round(lineOptions.Quantity * lineOptions.UnitPrice, 2, MidpointRounding.AwayFromZero) != line.Net) throw new DomainValidationException($"Position {index + 1}: positive Menge/Einzelpreis mit höchstens sechs Nachkommastellen und unterstützte Einheit laut Original eingeben; gerundetes Produkt muss dem gespeicherten Nettobetrag entsprechen.");
            switch (line.Category)
            {
                case TaxCategory.OutputVat: break;
                case TaxCategory.Exempt: break;
                case TaxCategory.OutsideScope: break;
                default: throw new DomainValidationException("Steuerart dieser Ausgangsrechnung wird nicht unterstützt.");
            }
        }
        // Tax is checked per group of category and rate, not per line.
        foreach (var group in invoice.Lines.GroupBy(x => (x.Category, x.RateBasisPoints)))
        {
            // Example: 1900 basis points on nets 100.01 and 50 gives 150.01 × 0.19 = 28.5019,
            // rounded to 28.50, which must equal the stored tax sum.
            if (decimal.Round(group.Sum(x => x.Net) * group.Key.RateBasisPoints / 10000M, 2, MidpointRounding.AwayFromZero) != group.Sum(x => x.Tax)) throw new DomainValidationException("Gespeicherte Steuerbeträge passen nicht zur Steuergruppenrundung des Exportprofils. Original prüfen; GDesk verändert keine Beträge.");
            // All exempt lines in one group must share the same TaxNote.
            if (group.Key.Category == TaxCategory.Exempt && group.Select(x => x.TaxNote).Distinct().Count() != 1) throw new DomainValidationException("Steuerfreie Positionen benötigen je Gruppe dieselbe ausdrückliche Steuerbefreiungsbegründung laut Original.");
        }
        // Out-of-scope lines are allowed only when every line is out of scope and neither side has
        // a VAT ID.
        if (invoice.Lines.Any(x => x.Category == TaxCategory.OutsideScope) && (invoice.Lines.Any(x => x.Category != TaxCategory.OutsideScope) || !string.IsNullOrEmpty(document.SenderVatId) || !string.IsNullOrEmpty(recipient.VatId)))
            throw new DomainValidationException("Nicht steuerbare Rechnungen sind hier nur ohne Mischung anderer Steuerarten und ohne USt-IdNr. in der XML abbildbar.");
        // Any taxable or exempt line needs a sender VAT ID or a tax number.
        if (invoice.Lines.Any(x => x.Category != TaxCategory.OutsideScope) && string.IsNullOrWhiteSpace(document.SenderVatId) && string.IsNullOrWhiteSpace(options.SellerTaxNumber)) throw new DomainValidationException("Absender-USt-IdNr. oder Steuernummer laut Original erforderlich.");
        var code = options.PaymentCode;
        if (code is not ("1" or "10" or "58")) throw new DomainValidationException("Unterstützte Zahlungsart auswählen.");
        // Iban is known to be non-null from the check above; spaces are removed and letters
        // upper-cased.
        var iban = options.Iban.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        if (options.PaymentCode == "58")
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new DomainValidationException("Gültige IBAN für SEPA-Überweisung laut Original erforderlich.");
            // The code variable is reused for the rearranged IBAN: the first four characters move
            // to the end for the mod-97 check.
            var mod = 0; code = iban[4..] + iban[..4];
            foreach (var c in code)
                foreach (var numeric in (char.IsAsciiDigit(c) ? c.ToString() : (c - 55).ToString(CultureInfo.InvariantCulture)))
                    mod = (mod * 10 + numeric - '0') % 97;
            if (mod != 1) throw new DomainValidationException("IBAN-Prüfziffer stimmt nicht.");
            // An account holder is required only for SEPA transfer.
            Required(options.AccountName, 200, "Kontoinhaber");
        }
        else if (iban.Length > 0 || options.AccountName.Length > 0) throw new DomainValidationException("Bankangaben nur bei ausdrücklich gewählter SEPA-Überweisung verwenden.");
        // The returned options carry the normalized IBAN, so the hash and later use see that form.
        options = options with { Iban = iban };
        // The sender address is replaced by the option lines street, postal code with city, and
        // country. A "Steuernummer" line is appended to the contact only when a tax number is set;
        // empty parts are dropped.
        document = document with { Address = options.SellerStreet + "\n" + options.SellerPostalCode + " " + options.SellerCity + "\n" + options.SellerCountry, Contact = string.Join("\n", new[] { document.Contact, options.SellerTaxNumber.Length > 0 ? "Steuernummer: " + options.SellerTaxNumber : "" }.Where(x => x.Length > 0)) };
        var fields = new Dictionary<string, string>(InvoiceDocumentService.Fields(catalog, company, id, document));
        var culture = CultureInfo.GetCultureInfo("de-DE");
        // The recipient block is built from the stored profile, skipping empty parts.
        fields["Empfaenger"] = string.Join("\n", new[] { recipient.Name, recipient.Contact, recipient.Street, recipient.PostalCode + " " + recipient.City, options.BuyerCountry, VatIdentity.Line(recipient.VatId) }.Where(x => x.Length > 0));
        var details = fields["Rechnungsdaten"];
        for (var index = 0; index < invoice.Lines.Count; index++)
        {
            var lineOptions = options.Lines[index];
            // In de-DE, quantity 2.5 prints as "2,5" and price 40 as "40,00".
            var lineText = $"{index + 1}. {invoice.Lines[index].Description}\nMenge: {lineOptions.Quantity.ToString("0.######", culture)} {lineOptions.UnitCode} · Einzelpreis netto: {lineOptions.UnitPrice.ToString("0.00####", culture)} EUR\n";
            // Replaces every line that starts with "N. Description" plus a newline by that heading
            // followed by quantity, unit and price. The replacement is a delegate, so a "$" in the
            // text is not read as a substitution. Where no such heading exists, the text stays
            // unchanged.
            details = System.Text.RegularExpressions.Regex.Replace(details, "^" + System.Text.RegularExpressions.Regex.Escape($"{index + 1}. {invoice.Lines[index].Description}\n"), _ => lineText, System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        // Service dates, order number, seller identifier and buyer reference go in front of the
        // line details, with each optional part skipped when empty.
        fields["Rechnungsdaten"] = "Leistungs-/Lieferdatum: " + options.ServiceDate.ToString("dd.MM.yyyy", culture) + (options.ServiceUntil.HasValue ? " bis " + options.ServiceUntil.Value.ToString("dd.MM.yyyy", culture) : "") + (options.CustomerOrderNumber.Length > 0 ? "\nBestellnummer des Kunden: " + options.CustomerOrderNumber : "") + (options.SellerIdentifier.Length > 0 ? "\nAbsenderkennung: " + options.SellerIdentifier : "") + (options.BuyerReference.Length > 0 ? "\nKäuferreferenz: " + options.BuyerReference : "") + "\n\n" + details;
        fields["Zahlungshinweis"] = string.Join("\n", new[] { document.PaymentInstructions, "Zahlungsart: " + PaymentLabel(options.PaymentCode), options.PaymentCode == "58" ? "IBAN: " + iban + "\nKontoinhaber: " + options.AccountName : "" }.Where(x => x.Length > 0));
        // Joins ten fields in a fixed order with blank lines between them, skipping empty ones; a
        // missing key makes the indexer throw.
        fields["Dokumenttext"] = string.Join("\n\n", new[] { "Absender", "AbsenderAdresse", "AbsenderKontakt", "Empfaenger", "Betreff", "Datum", "Text", "Rechnungsdaten", "Zahlungshinweis", "Hinweis" }.Select(x => fields[x]).Where(x => x.Length > 0));
        // The referenced original invoice is looked up within the same company and is null when
        // absent.
        var original = invoice.OriginalInvoiceId == null ? null : catalog.Invoices.SingleOrDefault(x => x.Id == invoice.OriginalInvoiceId && x.CompanyId == company);
        return new(invoice, original, document, options, fields);
    }
    /// <summary>
    /// Maps the three supported codes to printed labels; any other code throws.
    /// </summary>
    public static string PaymentLabel(string code) => code switch { "1" => "Vereinbart / siehe Zahlungshinweis", "10" => "Barzahlung", "58" => "SEPA-Überweisung", _ => throw new DomainValidationException("Zahlungsart unbekannt.") };
}
