/*
 * Holds OCR booking suggestions as unparsed strings with optional account ids and split lines,
 * stored per document together with a version Guid.
 */
namespace RenmeVik.Application.Bookings;

public sealed record OcrBookingDraft(
    string Date,
    string Number,
    string Description,
    string Amount,
    Guid? DebitId,
    Guid? CreditId,
    IReadOnlyList<OcrBookingDraftLine>? SplitLines = null)
{
    public const int MaximumSplitLines = 100;
}

public sealed record OcrBookingDraftLine(Guid? AccountId, string Debit, string Credit);

public sealed record StoredOcrBookingDraft(Guid DocumentId, string FileName, Guid Version, OcrBookingDraft Fields);
