/*
 * Renders German sales documents and generic tables to PDF bytes with MigraDocCore. RenderDocument
 * builds the header, the footer and a row set with totals and paid advances from a SalesDocument,
 * then passes them to Render as an ExportTable. Render lays out an A4 page under the shared font
 * lock, sizes columns by header weight, formats cells through Cell and BreakTokens, and can add a
 * SEPA payment QR block.
 */
using System.Globalization;
using RenmeVik.Application.Reports;
using RenmeVik.Domain.Business;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.Rendering;

namespace RenmeVik.Infrastructure.Business;

public static class BusinessPdf
{
    /// <summary>
    /// German culture for number formatting: N2 renders 1234.5 as 1.234,50.
    /// </summary>
    private static readonly CultureInfo de = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Any kind not listed falls through to the plain invoice title.
    /// </summary>
    public static string Kind(SalesKind kind) => kind switch
    {
        SalesKind.Offer => "Angebot", SalesKind.Order => "Auftragsbestätigung", SalesKind.Delivery => "Lieferschein",
        SalesKind.Advance => "Abschlagsrechnung / Zahlungsanforderung", SalesKind.FinalInvoice => "Schlussrechnung", SalesKind.Incoming => "Erfassungsnachweis Eingangsrechnung", _ => "Rechnung"
    };

    public static byte[] RenderDocument(SalesDocument d, IReadOnlyList<SalesDocument> advances)
    {
        // Quantity and tax are preformatted strings, so only price, net and gross reach Cell as
        // decimals; 1900 basis points shows as "19 %".
        var rows = d.Lines.Select((l, i) => (IReadOnlyList<object?>)new object?[] { i + 1, l.Description, $"{l.Quantity.ToString("0.######", de)} {l.Unit}", l.Price, l.Net, $"{(l.RateBasisPoints / 100m).ToString("0.##", de)} % / {l.Tax.ToString("N2", de)}", l.Gross }).ToList();
        rows.Add(new object?[] { "", "Gesamt", null, null, d.Net, d.Tax, d.Gross });
        foreach (var advance in advances) rows.Add(new object?[] { "", "Bezahlter Abschlag " + advance.Number, null, null, -advance.Net, -advance.Tax, -advance.Gross });
        // Balance row only when advances exist: gross 1000 with paid advances of 300 and 200 shows
        // 500, and net and tax are reduced the same way.
        if (advances.Count > 0) rows.Add(new object?[] { "", "Noch zu zahlen", null, null, d.Net - advances.Sum(x => x.Net), d.Tax - advances.Sum(x => x.Tax), d.Gross - advances.Sum(x => x.Gross) });
        // Tax notes shared by several lines print once, in first-seen order.
        var taxNote = string.Join("\n", d.Lines.Select(x => x.TaxNote).Distinct());
        // The date line is empty for deliveries, a validity date for offers and a due date
        // otherwise; the customer order number line appears only when it is non-empty.
        var header = $"{d.Sender}\n\n{d.Recipient}\n\nAusgestellt: {d.Date:dd.MM.yyyy} · Leistung: {d.ServiceLabel}\n{(d.Kind == SalesKind.Delivery ? "" : d.Kind == SalesKind.Offer ? $"Gültig bis: {d.DueDate:dd.MM.yyyy}" : $"Fällig: {d.DueDate:dd.MM.yyyy}")}\n{(d.CustomerOrderNumber.Length > 0 ? "Bestellnummer des Kunden: " + d.CustomerOrderNumber + "\n" : "")}{d.Description}";
        var footer = taxNote + "\n\n" + d.PaymentText + (d.PublicNote.Length > 0 ? "\n\nBemerkung: " + d.PublicNote : "");
        if (d.Kind == SalesKind.Advance) footer += "\nZahlungsanforderung für eine noch nicht abgeschlossene Leistung. Zahlungseingänge und spätere Schlussrechnung werden getrennt nachgewiesen.";
        if (d.Kind == SalesKind.Incoming) footer += "\nLokaler Erfassungsnachweis. Maßgeblich bleibt der archivierte Originalbeleg.";
        if (d.State == DocumentState.Draft) header = "ENTWURF – nicht ausgestellt\n" + header;
        // Delivery notes get a four-column table without prices or totals, a proof-of-delivery
        // footer and no payment QR; other kinds show the QR only once issued.
        if (d.Kind == SalesKind.Delivery) return Render(new(Kind(d.Kind) + " " + d.Number + (d.Title.Length > 0 ? " · " + d.Title : ""), "", header, new[] { "Pos.", "Beschreibung", "Menge", "Einheit" }, d.Lines.Select((l, i) => (IReadOnlyList<object?>)new object?[] { i + 1, l.Description, l.Quantity, l.Unit }).ToArray()), "Liefernachweis – kein Zahlungsbeleg." + (d.PublicNote.Length > 0 ? "\n\nBemerkung: " + d.PublicNote : ""));
        return Render(new($"{Kind(d.Kind)} {d.Number}{(d.Title.Length > 0 ? " · " + d.Title : "")}", "", header,
            new[] { "Pos.", "Beschreibung", "Menge / Einheit", "Preis netto", "Netto", "USt % / Betrag", "Brutto" }, rows), footer,
            d.State == DocumentState.Issued ? d.PaymentQr : null);
    }

    public static byte[] Render(ExportTable table, string suffix = "", PaymentQr? payment = null)
    {
        // Font setup and the whole render run under the shared font lock, so concurrent calls are
        // serialized.
        lock (RenmeVik.Infrastructure.Documents.LocalPdfFonts.Sync)
        {
        RenmeVik.Infrastructure.Documents.LocalPdfFonts.Initialize();
        var document = new Document { Info = { Title = table.Title } };
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "MelteVio Sans"; normal.Font.Size = 9;
        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        if (table.Headers.Count > 7) section.PageSetup.Orientation = Orientation.Landscape;
        section.PageSetup.LeftMargin = Unit.FromMillimeter(16); section.PageSetup.RightMargin = Unit.FromMillimeter(16);
        section.PageSetup.TopMargin = Unit.FromMillimeter(18); section.PageSetup.BottomMargin = Unit.FromMillimeter(18);
        Text(table.Title, true); Text(table.Company); Text(table.Scope);
        var doc = section.AddTable(); doc.Borders.Width = .3; doc.Borders.Color = Colors.LightGray;
        // Page width minus two 16 mm margins: 297 − 32 = 265 mm landscape, 210 − 32 = 178 mm
        // portrait; only tables with more than seven columns go landscape.
        var contentWidth = table.Headers.Count > 7 ? 265d : 178d;
        // Text columns weigh 2.7, position 0.45 and others 1; the seven invoice headers sum to
        // 8.15, so the description gets about 59 mm of 178.
        var weights = table.Headers.Select(h => h == "Pos." ? .45 : h is "Beschreibung" or "Bezeichnung" or "Vorgang" or "Buchungstext" or "Zuordnung" ? 2.7 : 1d).ToArray();
        foreach (var weight in weights) doc.AddColumn(Unit.FromMillimeter(contentWidth * weight / weights.Sum()));
        var head = doc.AddRow(); head.HeadingFormat = true; head.Format.Font.Bold = true; head.Shading.Color = Colors.LightGray;
        for (var c = 0; c < table.Headers.Count; c++) head.Cells[c].AddParagraph(table.Headers[c]);
        foreach (var values in table.Rows)
        {
            var row = doc.AddRow();
            row.TopPadding = Unit.FromPoint(3); row.BottomPadding = Unit.FromPoint(3);
            // Short rows are padded with empty cells; values beyond the header count are ignored.
            for (var c = 0; c < table.Headers.Count; c++) row.Cells[c].AddParagraph(c < values.Count ? BreakTokens(Cell(values[c], table.Headers[c])) : "");
        }
        Text("");
        Text(suffix);
        if (payment is not null)
        {
            var block = section.AddTable(); block.Borders.Width = 0; block.AddColumn(Unit.FromMillimeter(38)); block.AddColumn(Unit.FromMillimeter(contentWidth - 38));
            var r = block.AddRow(); var png = PaymentQrImage.Png(payment); var img = r.Cells[0].AddImage(ImageSource.FromBinary("Zahlungs-QR.png", () => png)); img.Width = Unit.FromMillimeter(32); img.Height = Unit.FromMillimeter(32);
            r.Cells[1].AddParagraph("Zahlungs-QR · SEPA-Überweisung").Format.Font.Bold = true;
            // Empty entries such as a missing BIC are dropped.
            foreach (var line in new[] { payment.Name, "IBAN: " + payment.Iban, payment.Bic.Length > 0 ? "BIC: " + payment.Bic : "", $"Betrag: {payment.Amount:N2} EUR", "Verwendungszweck: " + payment.Reference, "Mit Ihrer Banking-App scannen und Zahlungsdaten prüfen." }.Where(x => x.Length > 0)) r.Cells[1].AddParagraph(line);
        }
        // Page number and total page count are fields resolved at render time.
        var footer = section.Footers.Primary.AddParagraph(); footer.Format.Font.Size = 8; footer.AddText("GDesk · Seite "); footer.AddPageField(); footer.AddText(" von "); footer.AddNumPagesField();
        var pdf = new PdfDocumentRenderer { Document = document }; pdf.RenderDocument();
        using var stream = new MemoryStream();
        pdf.PdfDocument.Save(stream, false);
        return stream.ToArray();

        // One paragraph per line after removing CR; an empty string still yields one empty
        // paragraph.
        void Text(string text, bool bold = false)
        {
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var p = section.AddParagraph(BreakTokens(line)); p.Format.Font.Bold = bold; p.Format.SpaceAfter = Unit.FromPoint(4);
            }
        }
        }
    }

    /// <summary>
    /// Inserts a zero-width space after every 24 consecutive non-whitespace characters so long
    /// tokens can wrap; a 30-character token gets one break after its 24th character.
    /// </summary>
    private static string BreakTokens(string text)
    {
        var result = new System.Text.StringBuilder();
        var run = 0;
        foreach (var character in text)
        {
            run = char.IsWhiteSpace(character) ? 0 : run + 1;
            result.Append(character);
            if (run == 24) { result.Append('\u200B'); run = 0; }
        }
        return result.ToString();
    }

    /// <summary>
    /// Decimals under "Menge" or "Preis netto" keep up to six decimals and other decimals two;
    /// booleans become Ja/Nein.
    /// </summary>
    private static string Cell(object? value, string header) => value switch
    {
        null => "",
        decimal amount => amount.ToString(header == "Menge" || header == "Preis netto" ? "0.######" : "N2", de),
        DateOnly date => date.ToString("dd.MM.yyyy"),
        bool flag => flag ? "Ja" : "Nein",
        _ => value.ToString() ?? ""
    };
}
