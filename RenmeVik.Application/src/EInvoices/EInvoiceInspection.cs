/*
 * Immutable records for e-invoice data: an inspected upload with its raw bytes and assessment,
 * stored-document metadata with status and version, one validation entry per version, and a detail
 * view joining metadata with its validation history.
 */
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Application.EInvoices;

public sealed record EInvoiceInspection(string FileName, byte[] Original,
    EInvoiceAssessment Assessment);

public sealed record EInvoiceInfo(Guid DocumentId, string FileName,
    string Sha256, DateTime ReceivedUtc, string? Number, string? Seller,
    string? Buyer, EInvoiceStatus Status, int Version);

public sealed record EInvoiceValidationInfo(int Version, DateTime TimestampUtc,
    string Actor, EInvoiceAssessment Assessment);

public sealed record EInvoiceDetail(EInvoiceInfo Info,
    IReadOnlyList<EInvoiceValidationInfo> History);
