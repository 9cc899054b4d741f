/*
 * Reads a stored document and turns it into a recognized receipt. The rotation and media type are
 * checked first, then the text engine extracts pages, and ReceiptReader parses them into a
 * reading.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public sealed record RecognizedReceipt(
    Guid CompanyId,
    Guid DocumentId,
    string Sha256,
    string FileName,
    ReceiptReading Reading);

public sealed class ReceiptRecognitionService(DocumentService documents, IReceiptTextEngine engine)
{
    public async Task<RecognizedReceipt> ReadAsync(
        Guid company,
        Guid document,
        bool forceOcr,
        int clockwiseRotation,
        CancellationToken ct)
    {
        // Only quarter turns pass; any other value, such as 45, fails before the document is
        // loaded.
        if (clockwiseRotation is not (0 or 90 or 180 or 270))
        {
            throw new DomainValidationException("Drehung muss 0, 90, 180 oder 270 Grad sein.");
        }

        OriginalDocument original = await documents.ReadAsync(company, document, ct);
        if (original.MediaType is not ("application/pdf" or "image/png"
            or "image/jpeg" or "image/tiff"))
        {
            throw new DomainValidationException(
                "PDF, PNG, JPEG oder TIFF wählen. XML unter E-Rechnungen prüfen.");
        }

        var pages = await engine.ReadAsync(original, forceOcr, clockwiseRotation, ct);
        // Cancellation that arrives after the engine returns still aborts before parsing.
        ct.ThrowIfCancellationRequested();
        return new RecognizedReceipt(company, document, original.Sha256,
            original.FileName, ReceiptReader.Read(pages));
    }
}
