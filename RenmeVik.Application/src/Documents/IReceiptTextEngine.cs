/*
 * Reads page text from an original document, with a flag to force OCR and a clockwise rotation.
 */
using RenmeVik.Domain.Documents;

namespace RenmeVik.Application.Documents;

public interface IReceiptTextEngine
{
    Task<IReadOnlyList<ReceiptPage>> ReadAsync(OriginalDocument document,bool forceOcr,
        int clockwiseRotation,CancellationToken ct);
}
