/*
 * Builds the fields of an outgoing invoice or invoice correction document and writes them into a
 * template. PreviewAsync loads the company's invoice catalog and returns the combined document
 * text along with the catalog revision. ExportAsync reloads the catalog, rebuilds the fields from
 * the preview's own options and writes the file only when nothing has changed, so a preview must
 * come first. Fields is the shared static builder: it checks the options, selects the invoice and
 * formats amounts and dates in German style.
 */
using System.Globalization;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Application.Invoices;

/// <summary>
/// SenderVatId is optional; when it normalizes to null, no VAT line is added under the sender
/// address.
/// </summary>
public sealed record InvoiceDocumentOptions(string Sender, string Address, string Contact, string PaymentInstructions, string Footer, string? SenderVatId = null);
/// <summary>
/// Holds what ExportAsync needs to check that the preview is still current: the revision, the
/// options and the exact rendered text.
/// </summary>
public sealed record InvoiceDocumentPreview(Guid CompanyId, Guid InvoiceId, long Revision, InvoiceDocumentOptions Options, string Text);

public sealed class InvoiceDocumentService(InvoiceService invoices, IOfficeDocumentFiles files)
{
    public async Task<InvoiceDocumentPreview> PreviewAsync(Guid companyId, Guid invoiceId, InvoiceDocumentOptions options, CancellationToken ct = default)
    {
        var c = await invoices.LoadAsync(companyId, ct);
        var f = Fields(c, companyId, invoiceId, options);
        return new(companyId, invoiceId, c.Revision, options, f["Dokumenttext"]);
    }

    public async Task ExportAsync(InvoiceDocumentPreview preview, string path, ReadOnlyMemory<byte> template, CancellationToken ct = default)
    {
        var c = await invoices.LoadAsync(preview.CompanyId, ct);
        var f = Fields(c, preview.CompanyId, preview.InvoiceId, preview.Options);
        // Either a changed catalog revision or a different rendered text makes the preview stale,
        // and the file is then not written.
        if (c.Revision != preview.Revision || f["Dokumenttext"] != preview.Text)
            throw new DomainValidationException("Der Rechnungsstand hat sich geändert. Vorschau erneut erstellen und prüfen.");
        await files.WriteNewAsync(path, template, f, ct);
    }

    public static IReadOnlyDictionary<string, string> Fields(InvoiceCatalog data, Guid companyId, Guid invoiceId, InvoiceDocumentOptions options)
    {
        // Sender and address must not be blank, while contact, payment instructions and footer may
        // be empty. Lengths are capped at 300, 1500 and 2000 characters, and control characters
        // other than CR, LF and tab are rejected.
        if (options is null || new[] { options.Sender, options.Address, options.Contact, options.PaymentInstructions, options.Footer }.Any(x => x is null) ||
            string.IsNullOrWhiteSpace(options.Sender) || string.IsNullOrWhiteSpace(options.Address) ||
            options.Sender.Length is > 300 || options.Address.Length > 1500 || options.Contact.Length > 2000 || options.PaymentInstructions.Length > 2000 || options.Footer.Length > 2000 ||
            new[] { options.Sender, options.Address, options.Contact, options.PaymentInstructions, options.Footer }.Any(x => x.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t'))))
            throw new DomainValidationException("Absender und vollständige Anschrift ergänzen; Länge und Sonderzeichen der Dokumentangaben prüfen.");
        // The invoice must belong to the given company, and SingleOrDefault also throws when more
        // than one entry matches.
        var invoice = data.Invoices.SingleOrDefault(x => x.Id == invoiceId && x.CompanyId == companyId) ?? throw new DomainValidationException("Gespeicherte Rechnung dieses Mandanten auswählen.");
        // Projecting to DateOnly.MaxValue takes every event into account, so a void recorded on
        // any date excludes the invoice.
        if (invoice.Kind != InvoiceKind.Outgoing || InvoiceRules.Project(invoice, data.Events, DateOnly.MaxValue).Voided)
            throw new DomainValidationException("Eine aktive erfasste Ausgangsrechnung oder Ausgangsrechnungskorrektur auswählen.");
        // The original invoice is looked up only within the same company. A credit must have one,
        // while other invoices simply omit the reference line.
        var original = invoice.OriginalInvoiceId is { } id ? data.Invoices.SingleOrDefault(x => x.Id == id && x.CompanyId == companyId) : null;
        if (invoice.Nature == InvoiceNature.Credit && original is null) throw new DomainValidationException("Ursprungsrechnung zur Rechnungskorrektur fehlt.");
        var culture = CultureInfo.GetCultureInfo("de-DE");
        var partner = invoice.Partner.Profile;
        var sender = VatIdentity.Normalize(options.SenderVatId);
        var title = invoice.Nature == InvoiceNature.Credit ? "Rechnungskorrektur" : "Rechnung";
        // The rate is stored in basis points, so 1900 shows as "19" and 1050 shows as "10,5" under
        // de-DE.
        var lines = string.Join("\n\n", invoice.Lines.Select((line, index) => $"{index + 1}. {line.Description}\nNetto: {Amount(line.Net)} · Steuer: {Amount(line.Tax)} · Brutto: {Amount(line.Gross)}\nSteuersatz: {(line.RateBasisPoints / 100m).ToString("0.##", culture)} % · {Category(line.Category)}\n{line.TaxNote}"));
        // Recipient parts that are empty are dropped. Postal code and city are trimmed together,
        // so an empty pair leaves no line.
        var fields = new Dictionary<string, string>
        {
            ["Absender"] = options.Sender.Trim(),
            ["AbsenderAdresse"] = options.Address.Trim() + (sender is null ? "" : "\n" + VatIdentity.Line(sender)),
            ["AbsenderKontakt"] = options.Contact.Trim(),
            ["Empfaenger"] = string.Join("\n", new[] { partner.Name, partner.Contact, partner.Street, $"{partner.PostalCode} {partner.City}".Trim(), partner.Country, VatIdentity.Line(partner.VatId) }.Where(x => x.Length > 0)),
            ["Dokumentnummer"] = invoice.Number,
            ["Datum"] = invoice.InvoiceDate.ToString("dd.MM.yyyy", culture),
            ["Betreff"] = $"{title} {invoice.Number}",
            ["Text"] = invoice.ServiceDescription,
            ["Rechnungsdaten"] = (original is null ? "" : $"Bezug: Rechnung {original.Number} vom {original.InvoiceDate.ToString("dd.MM.yyyy", culture)}\n\n") + $"{lines}\n\nGesamt netto: {Amount(invoice.Net)}\nGesamt Steuer: {Amount(invoice.Tax)}\nGesamt brutto: {Amount(invoice.Gross)}\nFällig am: {invoice.DueDate.ToString("dd.MM.yyyy", culture)}",
            ["Zahlungshinweis"] = options.PaymentInstructions.Trim(),
            ["Hinweis"] = options.Footer.Trim(),
            ["Abgleichhinweis"] = ""
        };
        // Empty fields are skipped, so no blank blocks appear. This text is what ExportAsync
        // compares, so any change in order or content makes older previews fail.
        fields["Dokumenttext"] = string.Join("\n\n", new[] { fields["Absender"], fields["AbsenderAdresse"], fields["AbsenderKontakt"], fields["Empfaenger"], fields["Betreff"], "Datum: " + fields["Datum"], fields["Text"], fields["Rechnungsdaten"], fields["Zahlungshinweis"], fields["Hinweis"] }.Where(x => x.Length > 0));
        return fields;

        // For example, 1234.5 becomes "1.234,50 EUR".
        string Amount(decimal value) => value.ToString("N2", culture) + " EUR";
    }

    /// <summary>
    /// Any other tax category throws, which blocks both preview and export.
    /// </summary>
    private static string Category(TaxCategory category) => category switch { TaxCategory.OutputVat => "Umsatzsteuer", TaxCategory.Exempt => "Steuerfrei", TaxCategory.OutsideScope => "Nicht steuerbar", _ => throw new DomainValidationException("Steuerart der Ausgangsrechnung ist ungültig.") };
}
