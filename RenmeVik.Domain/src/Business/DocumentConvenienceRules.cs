/*
 * Extra checks for document titles, free texts and article codes, plus building a PDF file name.
 * The name has reserved characters removed, spacing collapsed and its length capped.
 */
namespace RenmeVik.Domain.Business;

public static class DocumentConvenienceRules
{
    public static bool SupportsAlternateRecipient(SalesKind kind) => kind is SalesKind.Offer or SalesKind.Order or SalesKind.Delivery;

    public static void Validate(SalesDocument document)
    {
        SingleLine(document.Title, 160, "Dokumenttitel");
        // Null is rejected explicitly because BusinessRules.Text would otherwise turn null into an
        // empty string and accept it.
        if (document.PublicNote is null || document.AlternateRecipient is null) throw new DomainValidationException("Dokumenttexte dürfen nicht null sein.");
        BusinessRules.Text(document.PublicNote, 2000, "Öffentliche Bemerkung", optional: true);
        BusinessRules.Text(document.AlternateRecipient, 1500, "Abweichender Empfänger", optional: true);
        if (document.AlternateRecipient.Length > 0 && !SupportsAlternateRecipient(document.Kind))
            throw new DomainValidationException("Abweichenden Empfänger nur für Angebot, Auftrag oder Lieferschein verwenden. Rechnungen verwenden den gespeicherten Geschäftspartner.");
    }

    public static void Validate(Article article) { SingleLine(article.Code, 100, "Eigener Artikelcode"); SingleLine(article.SupplierArticleNumber, 100, "Artikelnummer des Lieferanten"); if (article.SupplierArticleNumber.Length > 0 && article.SupplierId is null) throw new DomainValidationException("Für eine Lieferantenartikelnummer den zugehörigen Lieferanten auswählen."); }

    private static void SingleLine(string value, int maximum, string label)
    {
        // Unlike BusinessRules.Text, nothing is trimmed and every control character, including
        // line breaks, is rejected.
        if (value is null || value.Length > maximum || value.Any(char.IsControl)) throw new DomainValidationException($"{label}: höchstens {maximum} Zeichen ohne Steuerzeichen eingeben.");
    }

    public static string PdfFileName(SalesDocument document, bool draft = false)
    {
        var rawName = $"{document.KindLabel} - {(draft ? "Entwurf " + document.Date.ToString("yyyy-MM-dd") : document.Number)}" + (document.Title.Length > 0 ? " - " + document.Title : "");
        // Control characters and characters reserved in Windows file names become spaces. Runs of
        // whitespace then collapse to one space, and leading or trailing spaces and dots are cut.
        var name = new string(rawName.Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? ' ' : c).ToArray());
        name = string.Join(" ", name.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');
        // Truncates to 150 characters, or to 149 when the cut would leave half of a surrogate
        // pair.
        if (name.Length > 150) name = name[..(char.IsHighSurrogate(name[149]) ? 149 : 150)].TrimEnd(' ', '.');
        return name + ".pdf";
    }
}
