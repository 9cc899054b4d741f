/*
 * Turns a dunning document into a flat map of named text fields for filling an office template. It
 * reads the request, settings and invoice item from the document's preview input, picks the text
 * template that matches the request's dunning stage, and formats addresses, dates and amounts as
 * German text. Required lists the keys a template is expected to contain.
 */
namespace RenmeVik.Application.Documents;

public static class DunningOfficeFields
{
    public static IReadOnlyDictionary<string, string> From(
        Dunning.DunningDocument document)
    {
        var input = document.Preview.Input;
        var request = input.Request;
        var settings = input.Settings;
        var item = input.Item;
        var recipient = item.Recipient.Profile;
        // Single throws if the settings hold no template for this stage or more than one.
        var template = settings.Templates.Single(x => x.Stage == request.Stage);

        // German number format with two decimals, so 1234.5 becomes "1.234,50 EUR".
        static string Money(decimal value) =>
            value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " EUR";

        return new Dictionary<string, string>
        {
            ["Absender"] = settings.Sender,
            ["AbsenderAdresse"] = settings.Address + (settings.VatId == null ? "" :
                "\n" + Domain.Partners.VatIdentity.Line(settings.VatId)),
            ["AbsenderKontakt"] = settings.Contact,
            ["Empfaenger"] = string.Join("\n", new[]
            {
                recipient.Name,
                recipient.Contact,
                recipient.Street,
                $"{recipient.PostalCode} {recipient.City}".Trim(),
                recipient.Country,
                Domain.Partners.VatIdentity.Line(recipient.VatId)
            }.Where(x => x.Length > 0)),
            ["Dokumentnummer"] = Dunning.DunningRenderer.Number(request),
            ["Datum"] = request.Date.ToString("dd.MM.yyyy"),
            ["Betreff"] = template.Title,
            ["Text"] = template.Body,
            ["Rechnungsdaten"] =
                $"Rechnung: {item.Number}\n" +
                $"Rechnungsdatum: {item.InvoiceDate:dd.MM.yyyy}\n" +
                $"Ursprüngliche Fälligkeit: {item.DueDate:dd.MM.yyyy}\n" +
                $"Rechnungsbetrag: {Money(item.Gross)}\n" +
                $"Zugeordnete Zahlungen: {Money(item.Paid)}\n" +
                $"Zugeordnetes Skonto: {Money(item.Discount)}\n" +
                $"Verrechnete Rechnungskorrekturen: {Money(item.Offset)}\n" +
                $"Offener Rechnungsbetrag: {Money(item.Remaining)}\n" +
                $"Erfasster Zahlungsstand: {request.Date:dd.MM.yyyy}\n" +
                $"Bitte zahlen bis: {request.Deadline:dd.MM.yyyy}",
            ["Zahlungshinweis"] = settings.PaymentInstructions,
            ["Hinweis"] = "Lokal erzeugt · kein Versand durch GDesk",
            ["Abgleichhinweis"] =
                "Sollten sich Zahlung und dieses Schreiben überschnitten haben, prüfen Sie bitte den Zahlungsstand und teilen Sie uns Abweichungen mit.",
            ["Dokumenttext"] = document.Preview.Text
        };
    }

    /// <summary>
    /// Covers most keys produced by From; Abgleichhinweis and Dokumenttext are produced but not
    /// listed here.
    /// </summary>
    public static readonly string[] Required =
    [
        "Absender", "AbsenderAdresse", "AbsenderKontakt", "Empfaenger", "Dokumentnummer",
        "Datum", "Betreff", "Text", "Rechnungsdaten", "Zahlungshinweis", "Hinweis"
    ];
}
