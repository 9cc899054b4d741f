/*
 * Posts journal entries and their reversals, first checking that the booking period is open and
 * that every referenced account exists, belongs to the entry's company and is active, and then
 * passing the entry to a journal store. PostAsync picks one of three store save methods, depending
 * on whether the command carries a document and an OCR draft version. Every failed check raises
 * DomainValidationException.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using System.Linq;

namespace RenmeVik.Application.Bookings;

public sealed record CreateBookingCommand(Guid CompanyId, DateOnly BookingDate, string DocumentNumber, string Description, IReadOnlyList<JournalLine> Lines, Guid? DocumentId = null, Guid? OcrDraftVersion = null);
public interface IJournalStore
{
    Task SavePostedAsync(JournalEntry entry, CancellationToken cancellationToken);
    Task<JournalEntry?> FindAsync(Guid entryId, CancellationToken cancellationToken);
    Task<bool> HasReversalAsync(Guid originalId, CancellationToken cancellationToken);
    /// <summary>
    /// This is a default interface body, so a store that does not override it rejects every post
    /// whose command carries a DocumentId.
    /// </summary>
    Task SavePostedWithDocumentAsync(JournalEntry entry, Guid documentId, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Dieser Speicher unterstützt keine gemeinsame Buchungs-/Belegzuordnung.");
    }
    Task SavePostedWithOcrDraftAsync(JournalEntry entry, Guid documentId, Guid draftVersion, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Dieser Speicher unterstützt keine gemeinsamen Buchungs- und OCR-Entwurfsänderungen.");
    }
}

public sealed class BookingService
{
    private IAccountCatalog _accounts;
    private IBookingPeriodGate _periods;
    private IJournalStore _store;
    public BookingService(IAccountCatalog accounts, IBookingPeriodGate periods, IJournalStore store) { _accounts = accounts; _periods = periods; _store = store; }
    public async Task<JournalEntry> PostAsync(CreateBookingCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A null DocumentId means no document is linked, but Guid.Empty is rejected.
        if (command.DocumentId == Guid.Empty)
            throw new DomainValidationException("Der ausgewählte Beleg ist ungültig.");
        // A draft version is only accepted together with a document, so a command with
        // OcrDraftVersion set and DocumentId null fails here, as does an empty version.
        if (command.OcrDraftVersion == Guid.Empty || (command.OcrDraftVersion is not null && command.DocumentId is null))
            throw new DomainValidationException("Der ausgewählte OCR-Entwurf ist ungültig.");
        var entry = JournalEntry.Create(command.CompanyId, command.BookingDate, command.DocumentNumber, command.Description, command.Lines, null);
        if (!await _periods.IsOpenAsync(entry.CompanyId, entry.BookingDate, ct)) throw new DomainValidationException("Die Buchungsperiode ist gesperrt.");
        await CheckAccountsAsync(entry, ct);
        if (command.OcrDraftVersion is { } draftVersion && command.DocumentId is { } ocrDocumentId) await _store.SavePostedWithOcrDraftAsync(entry, ocrDocumentId, draftVersion, ct);
        else if (command.DocumentId is { } documentId) await _store.SavePostedWithDocumentAsync(entry, documentId, ct);
        else await _store.SavePostedAsync(entry, ct);
        return entry;
    }

    public async Task<JournalEntry> ReverseAsync(Guid entryId, DateOnly reverseOn, string reversalDocumentNumber, CancellationToken ct = default)
    {
        var original = await _store.FindAsync(entryId, ct) ?? throw new DomainValidationException("Die Originalbuchung existiert nicht.");
        // The reversal lookup runs before the period check, so an entry that is already reversed
        // is reported as such even when the period is locked.
        if (await _store.HasReversalAsync(entryId, ct)) throw new DomainValidationException("Die Buchung wurde bereits storniert.");
        if (!await _periods.IsOpenAsync(original.CompanyId, reverseOn, ct)) throw new DomainValidationException("Die Stornoperiode ist gesperrt.");
        var reversal = JournalEntry.Reverse(original, reverseOn, reversalDocumentNumber);
        // The accounts are checked again at reversal time, so an account that was deactivated
        // after the original posting blocks the reversal.
        await CheckAccountsAsync(reversal, ct);
        await _store.SavePostedAsync(reversal, ct);
        return reversal;
    }
    private async Task CheckAccountsAsync(JournalEntry entry, CancellationToken ct)
    {
        // Each account is looked up once, so three lines spread over two accounts give two ids.
        var requestedIds = entry.Lines.Select(x => x.AccountId).Distinct().ToArray();
        var foundById = (await _accounts.FindByIdsAsync(requestedIds, ct)).ToDictionary(x => x.Id);
        foreach (var accountId in requestedIds)
        {
            // A missing account, an account from another company and an inactive account all
            // produce the same error.
            if (!foundById.TryGetValue(accountId, out var account) || account.CompanyId != entry.CompanyId || !account.IsActive)
                throw new DomainValidationException($"Konto {accountId} existiert nicht, gehört zu anderem Mandanten oder ist inaktiv.");
        }
    }
}
