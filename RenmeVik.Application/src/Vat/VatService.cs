/*
 * Prepares German VAT advance returns: VatService checks the company id and passes settings,
 * journal reviews and reports to an IVatStore, and builds previews by running VatCalculator over
 * the loaded workspace. A saved report can be rendered as a plain-text audit listing and written
 * through IVatFiles. It can also be turned by VatXmlExport.Create into an ELSTER-style XML
 * document and written through the optional IVatXmlFiles. XML export is two-step: the caller
 * previews the document first, and ExportXmlAsync rebuilds it and writes it only if it still
 * matches that preview byte for byte.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using RenmeVik.Domain;
using RenmeVik.Domain.Elster;
using RenmeVik.Domain.Vat;

namespace RenmeVik.Application.Vat;

/// <summary>
/// Checks inputs and coordinates the store, the calculator and the file writers; it keeps no state
/// beyond the three injected collaborators.
/// </summary>
public sealed class VatService
{
    private readonly IVatStore store;
    private readonly IVatFiles files;
    /// <summary>
    /// Optional; when null, CanExportXml is false and ExportXmlAsync throws, while PreviewXmlAsync
    /// still works because it never touches this field.
    /// </summary>
    private readonly IVatXmlFiles? xmlFiles;

    public VatService(IVatStore store, IVatFiles files, IVatXmlFiles? xmlFiles = null)
    {
        this.store = store;
        this.files = files;
        this.xmlFiles = xmlFiles;
    }

    /// <summary>
    /// Guard used by every public entry point, directly or via LoadAsync; Guid.Empty is rejected
    /// with a domain error before any store call.
    /// </summary>
    private static void Company(System.Guid company)
    {
        if (company == System.Guid.Empty)
        {
            throw new DomainValidationException("Mandant auswählen.");
        }
    }

    public Task<VatWorkspace> LoadAsync(
        System.Guid company,
        CancellationToken ct = default)
    {
        Company(company);
        return this.store.LoadAsync(company, ct);
    }

    /// <summary>
    /// Convenience overload that fixes the year to 2026 and forwards to the year-taking overload.
    /// </summary>
    public Task SaveSettingsAsync(
        System.Guid company,
        int version,
        VatFrequency frequency,
        int policyVersion,
        string note,
        CancellationToken ct = default)
    {
        return this.SaveSettingsAsync(company, 2026, version, frequency, policyVersion, note, ct);
    }

    public Task SaveSettingsAsync(
        System.Guid company,
        int year,
        int version,
        VatFrequency frequency,
        int policyVersion,
        string note,
        CancellationToken ct = default)
    {
        Company(company);
        // The note and the limit 1000 go to VatCalculator.Text before the store is called, so any
        // exception it raises stops the save.
        VatCalculator.Text(note, 1000);
        return this.store.SaveSettingsAsync(
            company,
            year,
            version,
            frequency,
            policyVersion,
            note,
            ct);
    }

    /// <summary>
    /// Same fixed-year forwarding as the settings overload: year 2026 is inserted after the company
    /// id.
    /// </summary>
    public Task SaveReviewAsync(
        System.Guid company,
        System.Guid journal,
        int version,
        int policyVersion,
        bool excluded,
        string note,
        IReadOnlyList<VatAssignment> rows,
        CancellationToken ct = default)
    {
        return this.SaveReviewAsync(
            company,
            2026,
            journal,
            version,
            policyVersion,
            excluded,
            note,
            rows,
            ct);
    }

    public Task SaveReviewAsync(
        System.Guid company,
        int year,
        System.Guid journal,
        int version,
        int policyVersion,
        bool excluded,
        string note,
        IReadOnlyList<VatAssignment> rows,
        CancellationToken ct = default)
    {
        Company(company);
        VatCalculator.Text(note, 1000);
        return this.store.SaveReviewAsync(
            company,
            year,
            journal,
            version,
            policyVersion,
            excluded,
            note,
            rows,
            ct);
    }

    /// <summary>
    /// Fixed-year overload forwarding to the year-taking PreviewAsync.
    /// </summary>
    public Task<VatPreview> PreviewAsync(
        System.Guid company,
        int period,
        bool amendment,
        CancellationToken ct = default)
    {
        return this.PreviewAsync(company, 2026, period, amendment, ct);
    }

    public async Task<VatPreview> PreviewAsync(
        System.Guid company,
        int year,
        int period,
        bool amendment,
        CancellationToken ct = default)
    {
        // LoadAsync also runs the company guard, so an empty id fails here before any calculation.
        VatWorkspace work = await this.LoadAsync(company, ct);
        VatInput input = work.Input(year);
        VatResult result = VatCalculator.Calculate(input, period, amendment);
        // The report this preview would replace is the last entry in Reports with the same year,
        // frequency and period code; with no match, the preview's replaced id is null.
        VatReportInfo? replaced = work.Reports.LastOrDefault(
            x => x.Year == year
                && x.Frequency == result.Frequency
                && x.PeriodCode == period);
        // Carries the workspace fingerprint together with the exact input and result, so
        // SaveReportAsync receives the computed values rather than a recalculation.
        return new VatPreview(work.Fingerprint, replaced?.Id, input, result);
    }

    public Task<System.Guid> SaveReportAsync(
        System.Guid company,
        VatPreview preview,
        string note,
        bool warningsConfirmed,
        CancellationToken ct = default)
    {
        Company(company);
        VatCalculator.Text(note, 1000);
        return this.store.SaveReportAsync(
            company,
            preview,
            note,
            warningsConfirmed,
            ct);
    }

    public Task<VatSavedReport> ReadReportAsync(
        System.Guid company,
        System.Guid report,
        CancellationToken ct = default)
    {
        Company(company);
        return this.store.ReadReportAsync(company, report, ct);
    }

    /// <summary>
    /// Reads the report through the company guard, renders it as text and hands the string to
    /// IVatFiles unchanged.
    /// </summary>
    public async Task ExportAsync(
        System.Guid company,
        System.Guid report,
        string path,
        CancellationToken ct = default)
    {
        VatSavedReport value = await this.ReadReportAsync(
            company,
            report,
            ct);
        await this.files.WriteAsync(
            path,
            Render(value),
            ct);
    }

    /// <summary>
    /// Lets callers decide whether to offer XML file export before calling ExportXmlAsync.
    /// </summary>
    public bool CanExportXml => this.xmlFiles is not null;

    /// <summary>
    /// Builds the XML in memory only; all validation of options and report happens in
    /// VatXmlExport.Create.
    /// </summary>
    public async Task<VatXmlDocument> PreviewXmlAsync(
        System.Guid company,
        System.Guid report,
        VatXmlOptions options,
        DateOnly createdOn,
        CancellationToken ct = default)
    {
        VatSavedReport value = await this.ReadReportAsync(company, report, ct);
        return VatXmlExport.Create(value, options, createdOn);
    }

    public async Task ExportXmlAsync(
        System.Guid company,
        System.Guid report,
        VatXmlOptions options,
        VatXmlDocument preview,
        string path,
        CancellationToken ct = default)
    {
        // Checked before any reading, so a service built without an XML writer fails fast without
        // touching the store.
        if (this.xmlFiles is null)
        {
            throw new System.InvalidOperationException(
                "Lokaler XML-Dateiexport ist nicht verfügbar.");
        }
        // The document is rebuilt with the preview's creation date but the current options and
        // stored report. If either changed since the preview, the hash or bytes differ.
        VatXmlDocument current = await this.PreviewXmlAsync(
            company,
            report,
            options,
            preview.CreatedOn,
            ct);
        // Both the source report hash and every byte must match; only then is the freshly built
        // document written, never the caller's copy.
        if (current.SourceSha256 != preview.SourceSha256
            || !current.Bytes.AsSpan().SequenceEqual(preview.Bytes))
        {
            throw new DomainValidationException(
                "XML-Vorschau passt nicht mehr zum gewählten Stand oder den Exportangaben. Vorschau neu erzeugen.");
        }
        await this.xmlFiles.WriteAsync(path, current.Bytes, ct);
    }

    /// <summary>
    /// Produces a human-readable listing: header and metadata, one line per form value, totals and
    /// warnings, evidence lines, then every source journal with its lines and documents.
    /// </summary>
    public static string Render(VatSavedReport report)
    {
        // German two-decimal formatting without grouping, e.g. 1234.5 becomes "1234,50".
        static string M(decimal value)
        {
            return value.ToString(
                "0.00",
                System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        }
        VatReportPayload payload = report.Payload;
        VatResult result = payload.Result;
        StringBuilder text = new();
        _ = text.AppendLine("LOKALE USTVA-VORBEREITUNG – NICHT ÜBERMITTELT – FACHLICH ZU PRÜFEN")
            .AppendLine(payload.Input.CompanyName)
            .AppendLine($"{result.Rules}\nZeitraum {result.From:yyyy-MM-dd} bis {result.Until:yyyy-MM-dd} · {result.Frequency}\nLokaler Stand {report.Info.Version} · Vorgänger {report.Info.PreviousId}\nBerichtigte Anmeldung (Kz10) ausdrücklich gewählt: {result.IsAmendment}\nGespeichert {report.Info.TimestampUtc:O} · {report.Info.Actor}\nSHA-256 Prüfartefakt: {report.Sha256}\nSteuergrundlagen Version {payload.Input.Policy.Version} · UStVA-Einstellungen Version {payload.Input.Settings.Version}\nPrüfvermerk: {payload.Note}\n");
        // The year's form decides per code whether tax details are shown. Only fields with a
        // positive rate get the computed and booked tax; a missing booked tax prints as "nicht
        // zugeordnet".
        VatForm form = VatForm.ForYear(result.Year);
        foreach (VatValue value in result.Values)
        {
            _ = text.AppendLine(
                $"Kz {value.Code} · {value.Label}: Quelle {M(value.SourceAmount)} EUR · Ansatz {M(value.DeclaredAmount)} EUR"
                    + (form.Field(value.Code).RateBasisPoints > 0
                        ? $" · rechnerische Steuer {M(value.Tax)} EUR · Kontrollsteuer {(value.BookedTax.HasValue ? M(value.BookedTax.Value) : "nicht zugeordnet")}"
                        : ""));
        }
        _ = text.AppendLine(
            $"\nUmsatzsteuer {M(result.OutputTax)} EUR\nVorsteuer/Berichtigung {M(result.InputTax)} EUR\nAndere Steuerbeträge {M(result.OtherTax)} EUR\nSondervorauszahlung {M(result.Advance)} EUR\nKz83: {M(result.Payable)} EUR\nWarnungen ausdrücklich geprüft: {payload.WarningsConfirmed}");
        foreach (string warning in result.Warnings)
        {
            _ = text.AppendLine(warning);
        }
        _ = text.AppendLine("\nEINZELNACHWEISE");
        foreach (VatEvidence evidence in result.Evidence)
        {
            // Positions are stored zero-based and shown one-based, so SourcePosition 0 prints as
            // "Position 1".
            _ = text.AppendLine(
                $"{evidence.JournalNumber} [{evidence.JournalId}] · Position {evidence.SourcePosition + 1} · Konto {evidence.AccountNumber} [{evidence.AccountId}] · Prüfung v{evidence.ReviewVersion} · {evidence.Code} · Steuerdatum {evidence.TaxDate:yyyy-MM-dd} · {M(evidence.Amount)} EUR · Zahlungsjournal {evidence.PaymentJournalId} · {evidence.Evidence}");
        }
        _ = text.AppendLine("\nVOLLSTÄNDIGER QUELLEN-/PRÜFUMFANG");
        foreach (VatJournal journal in payload.Input.Journals)
        {
            // Single throws unless exactly one review exists for each journal, so rendering fails
            // on a payload whose reviews do not cover every journal once.
            VatReview review = payload.Input.Reviews.Single(x => x.JournalId == journal.Id);
            _ = text.AppendLine(
                $"{journal.Number} [{journal.Id}] {journal.BookingDate:yyyy-MM-dd} · Storno zu {journal.ReversesId} · Prüfung v{review.Version} · ausgeschlossen: {review.Excluded} · {review.Note}");
            foreach (VatLine line in journal.Lines)
            {
                _ = text.AppendLine(
                    $"  Position {line.Position + 1}: {line.AccountNumber} {line.AccountName} [{line.AccountId}] · Soll {M(line.Debit)} · Haben {M(line.Credit)}");
            }
            foreach (VatDocument document in journal.Documents)
            {
                _ = text.AppendLine(
                    $"  Beleg {document.FileName} [{document.Id}] SHA-256 {document.Sha256}");
            }
        }
        return text.ToString();
    }
}

/// <summary>
/// Caller-supplied export settings; Create checks the year against the stored report and the tax
/// number and supplier format.
/// </summary>
public sealed record VatXmlOptions(
    int Year,
    string TaxNumber,
    string DataSupplier);

/// <summary>
/// Result of Create: Bytes is the encoded file content that gets written, and Xml is the same bytes
/// decoded with the export encoding. SourceSha256 ties the document to the stored report.
/// </summary>
public sealed record VatXmlDocument(
    int Year,
    string Period,
    DateOnly CreatedOn,
    string SourceSha256,
    string FileName,
    string Xml,
    byte[] Bytes);

public static class VatXmlExport
{
    public const string ImportStatus =
        "Lokale Vorprüfung. Die Annahme dieser Datei durch Mein ELSTER ist noch nicht durch einen Portalimport bestätigt.";

    public static IReadOnlyList<int> SupportedYears => VatForm.Years;

    /// <summary>
    /// Validates the options and the stored report, selects the fields to write, and serializes
    /// them in the export encoding. Each failed check throws a DomainValidationException before any
    /// XML is built.
    /// </summary>
    public static VatXmlDocument Create(
        VatSavedReport report,
        VatXmlOptions options,
        DateOnly createdOn)
    {
        // The options year must be one of VatForm.Years and equal both the result year and the
        // settings year of the stored input.
        if (!SupportedYears.Contains(options.Year)
            || options.Year != report.Payload.Result.Year
            || options.Year != report.Payload.Input.Settings.Year)
        {
            throw new DomainValidationException(
                "XML-Jahr und gespeicherter UStVA-Stand müssen übereinstimmen. Unterstützte Jahre: 2026 und 2027.");
        }
        // Exactly 13 ASCII digits; separators, letters and non-ASCII digits are rejected.
        if (options.TaxNumber.Length != 13
            || options.TaxNumber.Any(c => !char.IsAsciiDigit(c)))
        {
            throw new DomainValidationException(
                "Die Steuernummer im 13-stelligen ELSTER-Format ohne Trennzeichen eingeben. Keine Steuer-ID, USt-IdNr. oder W-IdNr. verwenden.");
        }
        if (options.TaxNumber[4] != '0')
        {
            throw new DomainValidationException(
                "Die fünfte Stelle im ELSTER-Steuernummerformat muss 0 sein. Die vollständige ELSTER-Steuernummer prüfen.");
        }
        // Trimmed before the length check, so "  A  " counts as one character and is written as
        // "A".
        string supplier = options.DataSupplier.Trim();
        if (supplier.Length is < 1 or > 45 || supplier.Any(char.IsControl))
        {
            throw new DomainValidationException(
                "Den Namen des Datenlieferanten mit 1 bis 45 Zeichen ohne Steuerzeichen eingeben.");
        }
        if (createdOn == default)
        {
            throw new DomainValidationException(
                "Erstellungsdatum fehlt.");
        }
        VatResult result = report.Payload.Result;
        // Stored metadata must agree with the stored result on year, frequency, period, amendment
        // flag and payable amount.
        if (report.Info.Year != result.Year
            || report.Info.Frequency != result.Frequency
            || report.Info.PeriodCode != result.PeriodCode
            || report.Info.IsAmendment != result.IsAmendment
            || report.Info.Payable != result.Payable)
        {
            throw new DomainValidationException(
                "Metadaten und Inhalt des gespeicherten UStVA-Stands stimmen nicht überein.");
        }
        if (result.Warnings.Count > 0 && !report.Payload.WarningsConfirmed)
        {
            throw new DomainValidationException(
                "Steuer-/Rundungsabweichungen des gespeicherten Stands müssen fachlich bestätigt sein.");
        }
        // Fields are keyed by code with ordinal comparison. ToDictionary throws if
        // ElsterPreparation yields a code twice.
        Dictionary<string, ElsterField> preparation = ElsterPreparation.Create(
            report.Payload.Input.CompanyId,
            report.Info.Id,
            report.Sha256,
            result)
            .Fields.ToDictionary(x => x.Code, StringComparer.Ordinal);
        foreach (ElsterField value in preparation.Values)
        {
            // Values are parsed as invariant decimal strings, so a value not in that form throws a
            // FormatException rather than a domain error.
            decimal amount = decimal.Parse(
                value.Value,
                CultureInfo.InvariantCulture);
            // Whole-euro fields allow up to 13 digits and the other fields up to 999,999,999.99,
            // both checked on the absolute value, so a large negative amount is rejected too.
            decimal maximum = value.WholeEuros
                ? 9_999_999_999_999m
                : 999_999_999.99m;
            if (Math.Abs(amount) > maximum)
            {
                throw new DomainValidationException(
                    "Kennzahl überschreitet die lokale XML-Exportgrenze (13-stellige volle EUR bzw. 999.999.999,99 EUR Steuerbetrag).");
            }
            // Codes 37, 39 and 50 may not be negative in the XML, even when the limit check above
            // passed.
            if (value.Code is "37" or "39" or "50" && amount < 0)
            {
                throw new DomainValidationException(
                    $"Kz{value.Code} darf im XML-Format {result.Year} keinen negativen Betrag enthalten. Den gespeicherten Stand fachlich prüfen.");
            }
        }
        // Only nonzero fields are written by default, so a field parsing to 0 is left out unless
        // it is Kz83 or completes a pair below.
        HashSet<string> included = preparation.Values
            .Where(x => decimal.Parse(
                x.Value,
                CultureInfo.InvariantCulture) != 0)
            .Select(x => x.Code)
            .ToHashSet(StringComparer.Ordinal);
        // Kz83 is always written, even when the payable amount is zero.
        included.Add("83");
        (string Base, string Tax)[] pairs =
        [
            ("35", "36"),
            ("76", "80"),
            ("95", "98"),
            ("94", "96"),
            ("46", "47"),
            ("73", "74"),
            ("84", "85")
        ];
        // A base code and its tax code are written together: if Kz35 is nonzero and Kz36 is zero,
        // both still appear.
        foreach ((string baseCode, string taxCode) in pairs)
        {
            if (included.Contains(baseCode) || included.Contains(taxCode))
            {
                included.Add(baseCode);
                included.Add(taxCode);
            }
        }

        // Quarterly periods are offset by 40 and monthly ones are zero-padded: quarter 2 becomes
        // "42", and month 3 becomes "03".
        string period = (result.Frequency == VatFrequency.Quarterly
            ? result.PeriodCode + 40
            : result.PeriodCode)
            .ToString("00", CultureInfo.InvariantCulture);
        string year = result.Year.ToString(CultureInfo.InvariantCulture);
        // Needed so GetEncoding can resolve code page 28605 on .NET, where code-page encodings are
        // not built in.
        System.Text.Encoding.RegisterProvider(
            System.Text.CodePagesEncodingProvider.Instance);
        // Exception fallbacks make any character the code page cannot represent an error instead
        // of a silent substitute.
        System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(
            28605,
            System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ExceptionFallback);
        try
        {
            // The supplier name is encoded once up front, so an unrepresentable character becomes
            // a clear domain error before any XML is written.
            _ = encoding.GetBytes(supplier);
        }
        catch (System.Text.EncoderFallbackException)
        {
            throw new DomainValidationException(
                "Der Name enthält Zeichen außerhalb ISO-8859-15. Schreibweise für die XML-Datei ausdrücklich anpassen; Zeichen werden nicht ersetzt.");
        }

        using System.IO.MemoryStream memory = new();
        // The writer leaves the memory stream open, so its content can still be read after the
        // writer is disposed.
        XmlWriterSettings settings = new()
        {
            Encoding = encoding,
            Indent = true,
            NewLineChars = "\r\n",
            CloseOutput = false
        };
        using (XmlWriter writer = XmlWriter.Create(memory, settings))
        {
            // Passing false writes the declaration with standalone="no".
            writer.WriteStartDocument(false);
            // The namespace ends in the four-digit year, so each supported year yields its own
            // namespace and version attribute.
            string ns = "http://finkonsens.de/elster/elsteranmeldung/ustva/v" + year;
            writer.WriteStartElement("Anmeldungssteuern", ns);
            writer.WriteAttributeString("version", year);
            writer.WriteStartElement("DatenLieferant", ns);
            writer.WriteElementString("Name", ns, supplier);
            writer.WriteEndElement();
            writer.WriteElementString(
                "Erstellungsdatum",
                ns,
                createdOn.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            writer.WriteStartElement("Steuerfall", ns);
            writer.WriteStartElement("Umsatzsteuervoranmeldung", ns);
            writer.WriteElementString("Jahr", ns, year);
            writer.WriteElementString("Zeitraum", ns, period);
            writer.WriteElementString("Steuernummer", ns, options.TaxNumber);
            // Kz10 is written only for an amendment, and it always comes before the numbered
            // fields.
            if (result.IsAmendment)
            {
                writer.WriteElementString("Kz10", ns, "1");
            }
            // Fields are ordered numerically rather than as text, so Kz9 would precede Kz35.
            foreach (ElsterField value in preparation.Values
                .Where(x => included.Contains(x.Code))
                .OrderBy(x => int.Parse(x.Code, CultureInfo.InvariantCulture)))
            {
                writer.WriteElementString("Kz" + value.Code, ns, value.Value);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
        // Read after the using block ends, so the writer has flushed and closed every open
        // element.
        byte[] bytes = memory.ToArray();
        // The file name combines year, period and stored version, e.g. year 2026, period "42" and
        // version 3 give "UStVA-2026-42-Stand-3.xml".
        return new VatXmlDocument(
            result.Year,
            period,
            createdOn,
            report.Sha256,
            $"UStVA-{year}-{period}-Stand-{report.Info.Version}.xml",
            encoding.GetString(bytes),
            bytes);
    }
}
