/*
 * Produces a ZUGFeRD invoice PDF from invoice data and an office template, and writes such PDFs to
 * new local files. GenerateAsync checks the XML, renders the PDF, has the engine embed the XML,
 * then extracts it back for a byte comparison. It finishes with a full inspection, and any failed
 * step throws, so nothing is returned unchecked. WriteNewAsync writes through a temporary file and
 * never replaces an existing one.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.EInvoices;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.EInvoices;

namespace RenmeVik.Infrastructure.Invoices;

public sealed class LocalZugferdInvoiceFiles : IZugferdInvoiceFiles
{
    private readonly ILocalEInvoiceEngine validator;

    /// <summary>
    /// Without an injected engine, a new LocalEInvoiceEngine performs all checks and conversions.
    /// </summary>
    public LocalZugferdInvoiceFiles(ILocalEInvoiceEngine? engine = null) => validator = engine ?? new LocalEInvoiceEngine();

    public async Task<ZugferdGenerated> GenerateAsync(ZugferdData data, ReadOnlyMemory<byte> template, CancellationToken ct)
    {
        OfficeDocumentFiles.Validate(template, null);
        byte[] xml = ZugferdXml.Create(data);
        // Ein Fehler bei der XML-Prüfung verhindert jede Dateiausgabe.
        EInvoiceEngineResult report = await validator.RunAsync("zugferd", xml, ct);
        if (!report.Completed || !report.Accepted)
            throw new InvalidDataException("ZUGFeRD-XML-Prüfung nicht bestanden; keine PDF-Ausgabe." + "\n" + Encoding.UTF8.GetString(report.Report));
        byte[] invoice = await Task.Run(() => OfficePdfRenderer.Render(template, data.Fields, data.Invoice.Number, data.Document.Sender, ct), ct);
        // The combine input is a 4-byte big-endian PDF length, then the PDF, then the XML: a
        // 1000-byte PDF and 500-byte XML give 1504 bytes with the XML at offset 1004.
        byte[] combinationInput = new byte[4 + invoice.Length + xml.Length];
        BinaryPrimitives.WriteInt32BigEndian(combinationInput, invoice.Length);
        invoice.CopyTo(combinationInput, 4);
        xml.CopyTo(combinationInput, 4 + invoice.Length);
        EInvoiceEngineResult combined = await validator.RunAsync("combine", combinationInput, ct);
        if (!combined.Completed || !combined.Accepted)
            throw new InvalidDataException("PDF und XML konnten nicht als ZUGFeRD verbunden werden.");
        // The combine step returns the merged PDF in its Report bytes.
        byte[] finalPdf = combined.Report;
        EInvoiceEngineResult extracted = await validator.RunAsync("extract", finalPdf, ct);
        // The XML embedded in the merged PDF must equal the validated XML byte for byte.
        if (!xml.AsSpan().SequenceEqual(extracted.Xml))
            throw new InvalidDataException("Eingebettete Rechnungs-XML weicht von der geprüften Quelle ab.");
        // Erst ein vollständig akzeptierter Prüfbericht erlaubt die Rückgabe.
        EInvoiceAssessment final = await new LocalEInvoiceProcessor(validator).InspectAsync("Rechnung.pdf", finalPdf, ct);
        if (final.Status != EInvoiceStatus.Passed)
            throw new InvalidDataException("Fertige ZUGFeRD-Datei hat die vollständige Prüfung nicht bestanden; keine Ausgabe." + "\n" +
                                           string.Join("\n", final.Checks.Select(x => x.Report)));
        return new ZugferdGenerated(finalPdf, xml, "ZUGFeRD 2.5.2 / Factur-X 1.09.2 · EN16931" + "\n" + "PDF/A-3b und CII-XML technisch geprüft. Eingebettete XML bytegleich." + "\n" +
                                                   validator.Rules + "\n\n" + string.Join("\n\n", final.Checks.Select(x => x.Engine + "\n" + x.Report)));
    }

    public async Task WriteNewAsync(string path, ReadOnlyMemory<byte> pdf, CancellationToken ct)
    {
        path = OfficeDocumentFiles.LocalPath(path, ".pdf");
        if (File.Exists(path)) throw new IOException("Vorhandene Datei wird nicht überschrieben.");
        // A random suffix gives each call its own partial file, and CreateNew fails rather than
        // reuse an existing one.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (FileStream stream = new(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await stream.WriteAsync(pdf, ct);
                await stream.FlushAsync(ct);
                // Flush(true) also asks the operating system to write the data to disk before the
                // file is moved into place.
                stream.Flush(true);
            }
            ct.ThrowIfCancellationRequested();
            // Moving without overwrite throws if the target appeared after the existence check.
            File.Move(partial, path, false);
        }
        finally
        {
            // Removes the partial file after any failure or cancellation; after a successful move
            // it no longer exists.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
