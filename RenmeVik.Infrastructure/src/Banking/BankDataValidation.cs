/*
 * Checks the stored bank data of every company in a SQLite ledger against its own sources and
 * history, and reads bank files from disk. ValidateAsync re-hashes and re-parses each imported
 * source file and compares the result with the stored entries and account bindings. It then
 * replays the match history in stored order and checks revisions, dates, undo pairs and payment
 * links, and finally checks the matches still active. Any failure other than cancellation reaches
 * the caller as one InvalidDataException that wraps the cause. LocalBankFiles reads a file only if
 * its size is within the parser's limit and it does not change while being read.
 */
using RenmeVik.Application.Banking;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Banking;

internal static class BankDataValidation
{
    /// <summary>
    /// Throws at the first inconsistency found. Single calls that find no row or several rows also
    /// throw, and the catch block wraps those errors too.
    /// </summary>
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        try
        {
            var db = new LedgerDbContext(new DbContextOptionsBuilder<LedgerDbContext>().UseSqlite(connection).Options);
            // The context runs on the caller's connection and is disposed when the method ends.
            await using var guard = db.ConfigureAwait(false);
            var companies = await db.Companies.Select(x => x.Id).ToArrayAsync(ct).ConfigureAwait(false);
            foreach (var company in companies)
            {
                var data = await SqliteBankStore.ReadAsync(db, company, ct).ConfigureAwait(false);
                var originals = await db.BankImports.AsNoTracking().Where(x => x.CompanyId == company).ToArrayAsync(ct).ConfigureAwait(false);
                // Each entry's stored EventCount must equal the number of history records for it,
                // so a lost or extra match record is caught before the replay.
                foreach (var row in await db.BankEntries.AsNoTracking().Where(x => x.CompanyId == company).ToArrayAsync(ct).ConfigureAwait(false))
                    if (row.EventCount != data.History.Count(x => x.MovementId == row.Id)) throw new InvalidDataException("Bankabgleichshistorie unvollständig.");
                foreach (var source in originals)
                {
                    // The hash is recomputed from the stored bytes, so any change to the saved
                    // content after import is detected.
                    if (SqliteBankStore.Hash(source.Content) != source.Sha256) throw new InvalidDataException("Bankquelldatei verändert.");
                    var parsed = new LocalBankParser().Parse(source.FileName, source.Content);
                    // The parsed account must match the stored one, the entry count must equal
                    // NewCount, and across all imports an external account and a ledger account
                    // must map one-to-one.
                    if (parsed.ExternalAccount != source.ExternalAccount || data.Entries.Count(x => x.ImportId == source.Id) != source.NewCount
                        || data.Imports.Any(x => x.ExternalAccount == source.ExternalAccount && x.AccountId != source.AccountId || x.AccountId == source.AccountId && x.ExternalAccount != source.ExternalAccount))
                        throw new InvalidDataException("Bankquellen/Kontobindung unvollständig.");
                    foreach (var movement in parsed.Movements)
                        if (!data.Entries.Any(x => x.ExternalAccount == parsed.ExternalAccount && x.AccountId == source.AccountId && x.Movement == movement)) throw new InvalidDataException("Bankumsatz aus Quelle fehlt.");
                    // Position indexes the parsed movement list, so it must be in range and point
                    // to an identical movement.
                    foreach (var entry in data.Entries.Where(x => x.ImportId == source.Id))
                        if (entry.Position < 0 || entry.Position >= parsed.Movements.Count || entry.Movement != parsed.Movements[entry.Position]) throw new InvalidDataException("Bankumsatz passt nicht zur Quelle.");
                    // A bank account must be an asset account and must not be a partner's personal
                    // account.
                    if (data.Invoices.Accounts.Single(x => x.Id == source.AccountId).Type != AccountType.Asset || data.Invoices.Partners.PersonalAccounts.Any(x => x.AccountId == source.AccountId)) throw new InvalidDataException("Ungültiges Bankkonto.");
                }
                var replayed = new List<BankMatch>();
                // Revisions may repeat but never decrease. For example, 3, 5, 5 passes, while 5
                // followed by 4 fails, as does any value above the current invoice revision.
                long revision = 0;
                foreach (var match in data.History)
                {
                    if (match.CompanyId != company || match.InvoiceRevision < revision || match.InvoiceRevision > data.Invoices.Revision) throw new InvalidDataException("Bank-/OP-Revisionsfolge ungültig.");
                    revision = match.InvoiceRevision;
                    var entry = data.Entries.Single(x => x.Id == match.MovementId);
                    // A match may not be dated before the booking, and the matches for one
                    // movement must come in non-decreasing date order.
                    if (match.AccountId != entry.AccountId
                        || match.Date < entry.Movement.BookingDate
                        || replayed.Any(x => x.MovementId == entry.Id && x.Date > match.Date))
                        throw new InvalidDataException("Bankabgleichsdatum/-konto ungültig.");
                    // Only the invoice events up to the match's revision are used, so each match
                    // is checked against the invoice state as it was when the match was made.
                    var invoiceEvents = data.Invoices.Events.Where(x => x.Sequence <= match.InvoiceRevision).ToArray();
                    if (match.Undo)
                    {
                        // The undo must reverse exactly one match that was still active for the
                        // same movement at that point in the replay.
                        var old = BankRules.Active(replayed).Single(x => x.Id == match.ReversesId && x.MovementId == entry.Id);
                        if (old.PaymentId is { } priorPayment && !InvoiceRules.Active(invoiceEvents, DateOnly.MaxValue).Any(x => x.Id == priorPayment)) throw new InvalidDataException("Bankaufhebung verweist auf eine schon zuvor aufgehobene OP-Zahlung.");
                        if (old.CreatedPayment)
                        {
                            var payment = invoiceEvents.Single(x => x.Id == old.PaymentId);
                            var invoice = data.Invoices.Invoices.Single(x => x.Id == payment.InvoiceId);
                            InvoiceRules.ValidateUndo(payment, invoice, data.Invoices.Invoices, invoiceEvents, match.Date, match.Note);
                            // The payment undo must exist as a later invoice event with the same
                            // date, note and actor.
                            if (!data.Invoices.Events.Any(x => x.Action == InvoiceAction.Undo && x.ReversesEventId == old.PaymentId && x.Sequence > match.InvoiceRevision && x.Date == match.Date && x.Note == match.Note && x.Actor == match.Actor))
                                throw new InvalidDataException("Atomare OP-Aufhebung fehlt.");
                        }
                    }
                    else
                    {
                        // The journal is checked with Reversed cleared, so it is judged as
                        // unreversed.
                        var journal = data.Invoices.Journal.Single(x => x.Journal.Id == match.JournalId).Journal with { Reversed = false };
                        if (match.Date != journal.Date) throw new InvalidDataException("Bank-/Journaldatum widersprüchlich.");
                        var account = data.Invoices.Accounts.Single(x => x.Id == entry.AccountId);
                        // The account is rebuilt with its last constructor argument set to true,
                        // so the check does not depend on the stored value of that flag.
                        var active = new Account(account.Id, account.CompanyId, account.Number, account.Name, account.Type, true);
                        // An existing payment is passed for validation, but for a payment the
                        // match created, null is passed.
                        BankRules.ValidateMatch(company, entry.Id, entry.Movement, active, journal, match.Amount, match.Note, replayed, InvoiceRules.Active(invoiceEvents, DateOnly.MaxValue), match.CreatedPayment ? null : match.PaymentId);
                        if (match.PaymentId is { } paymentId)
                        {
                            var payment = data.Invoices.Events.Single(x => x.Id == paymentId);
                            // A payment the match created must come after the match's revision and
                            // share its note and actor. A payment that was linked must already
                            // exist at that revision.
                            if (payment.Action != InvoiceAction.Payment || payment.CashAccountId != entry.AccountId || payment.JournalEntryId != match.JournalId || payment.Amount != match.Amount || payment.Date != match.Date
                                || match.CreatedPayment && (payment.Sequence <= match.InvoiceRevision || payment.Note != match.Note || payment.Actor != match.Actor)
                                || !match.CreatedPayment && payment.Sequence > match.InvoiceRevision)
                                throw new InvalidDataException("Bank-/OP-Verknüpfung widersprüchlich.");
                        }
                    }
                    replayed.Add(match);
                }
                // After the replay, every match still active must have a valid journal and must
                // point to a payment that has not been undone.
                foreach (var match in BankRules.Active(data.History))
                {
                    InvoiceRules.RequireJournal(company, data.Invoices.Journal.Single(x => x.Journal.Id == match.JournalId).Journal);
                    if (match.PaymentId is { } obsoletePayment && !InvoiceRules.Active(data.Invoices.Events, DateOnly.MaxValue).Any(x => x.Id == obsoletePayment))
                        throw new InvalidDataException("Aktiver Bankabgleich verweist auf aufgehobene Zahlung.");
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException) { throw new InvalidDataException("Bankdaten haben die Quellen-/Historien-/Betragsprüfung nicht bestanden.", error); }
    }
}

public sealed class LocalBankFiles : IBankFiles
{
    public async Task<byte[]> ReadAsync(string path, CancellationToken ct)
    {
        // The path is normalized before it is opened.
        path = RenmeVik.Infrastructure.DataFiles.LocalFilePaths.Normalize(path);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files larger than the parser's maximum are rejected before any bytes are
        // read.
        if (file.Length is < 1 or > LocalBankParser.MaximumBytes) throw new RenmeVik.Domain.DomainValidationException("Bankdatei muss 1 Byte bis 10 MiB groß sein.");
        var bytes = new byte[checked((int)file.Length)];
        await file.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        // ReadExactlyAsync fails if the file is shorter than expected. This check catches a Length
        // that changed while the file was being read.
        if (file.Position != file.Length) throw new IOException("Quelldatei wurde verändert.");
        return bytes;
    }
}
