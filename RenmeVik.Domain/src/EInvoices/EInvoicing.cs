/*
 * Records carry the fields read from an electronic invoice, the result of each checking engine,
 * and an assessment that bundles status, hashes, XML and those checks. Validate enforces the
 * assessment's consistency rules by throwing DomainValidationException, and Label maps a status to
 * its German display text.
 */
namespace RenmeVik.Domain.EInvoices;

public sealed record EInvoiceReading(
    string Syntax,
    string Profile,
    string Number,
    string IssueDate,
    string TypeCode,
    string Seller,
    string Buyer,
    string Currency,
    decimal? Net,
    decimal? Tax,
    decimal? Gross,
    decimal? Payable,
    IReadOnlyList<EInvoiceLine> Lines,
    string CompleteFields,
    string XmlText);

public sealed record EInvoiceCheck(string Engine, bool Completed, bool Accepted, string Report);

public sealed record EInvoiceAssessment(
    int Version,
    EInvoiceStatus Status,
    string Explanation,
    string Rules,
    string RuleSetHash,
    string InputHash,
    string XmlHash,
    string EmbeddedName,
    byte[] Xml,
    EInvoiceReading? Reading,
    IReadOnlyList<EInvoiceCheck> Checks)
{
    public void Validate()
    {
        // Each hash must be 64 uppercase hex characters, XmlHash must be empty exactly when Xml is
        // empty, and a check counts as invalid if it is accepted without being completed.
        if (Version != 1
            || !Enum.IsDefined(Status)
            || string.IsNullOrWhiteSpace(Explanation)
            || string.IsNullOrWhiteSpace(Rules)
            || !IsHash(InputHash)
            || !IsHash(RuleSetHash)
            || (Xml.Length == 0 ? XmlHash.Length != 0 : !IsHash(XmlHash))
            || Checks.Any(x => string.IsNullOrWhiteSpace(x.Engine) || x.Report.Length == 0 || x.Accepted && !x.Completed))
            throw new DomainValidationException("Ungültiger E-Rechnungs-Prüfnachweis.");

        // Passed also needs a reading, non-empty XML, at least one check, and every check
        // completed and accepted.
        if (Status == EInvoiceStatus.Passed && (Reading is null || Xml.Length == 0 || Checks.Count == 0 || Checks.Any(x => !x.Completed || !x.Accepted)))
            throw new DomainValidationException("Ohne vollständige positive Prüfungen darf keine E-Rechnung als bestanden gelten.");
    }

    /// <summary>
    /// Lowercase hex digits fail this test, so "ab…" is rejected while "AB…" passes.
    /// </summary>
    private static bool IsHash(string hash) => hash.Length == 64 && hash.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Any status other than the three named ones, including undefined enum values, falls through
    /// to the "not completed" text.
    /// </summary>
    public static string Label(EInvoiceStatus status) => status switch
    {
        EInvoiceStatus.Passed => "Technische Prüfung bestanden",
        EInvoiceStatus.Rejected => "Technische Prüfung nicht bestanden",
        EInvoiceStatus.Unsupported => "Format/Profil nicht unterstützt",
        _ => "Prüfung technisch nicht abgeschlossen",
    };
}
