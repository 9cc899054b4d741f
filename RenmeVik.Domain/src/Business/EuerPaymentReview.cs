/*
 * Immutable record linking a journal and year to a year-end keep flag, fingerprint and evidence.
 */
namespace RenmeVik.Domain.Business;

public sealed record EuerPaymentReview(
    Guid JournalId,
    int Year,
    bool KeepYearEnd,
    string Fingerprint,
    string Evidence);
