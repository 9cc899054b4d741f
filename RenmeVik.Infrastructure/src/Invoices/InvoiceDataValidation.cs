/*
 * Replays each company's stored invoice history to prove it is consistent. For every company it
 * loads the invoice catalog, walks the events in stored order and passes each one, with the
 * invoices registered and events seen so far, to the matching InvoiceRules check. After the replay
 * it requires that every invoice was registered. It also requires that the journals behind
 * non-voided invoices and active events pass RequireJournal. Every failure surfaces as
 * InvalidDataException.
 */
using System.Data.Common;
using System.IO;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Invoices;

internal static class InvoiceDataValidation
{
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        // The context is built on the passed connection, so validation reads the same database the
        // caller holds.
        await using LedgerDbContext db = new(new DbContextOptionsBuilder<LedgerDbContext>()
            .UseSqlite(connection).Options);
        try
        {
            List<Guid> companyIds = await db.Companies.Select(x => x.Id).ToListAsync(ct);
            foreach (Guid companyId in companyIds)
            {
                InvoiceCatalog data = await SqliteInvoiceStore.ReadAsync(db, companyId, ct);
                // Rule checks receive these two lists, so each event is judged only against
                // earlier history of the same company.
                List<InvoiceEvent> seen = [];
                List<Invoice> registered = [];
                // Accounts that are not any partner's personal account, rebuilt with the last
                // constructor argument set to true, form the account set for allocation checks.
                Account[] invoiceCreditAccounts = [.. data.Accounts
                    .Where(x => !data.Partners.PersonalAccounts.Any(p => p.AccountId == x.Id))
                    .Select(x => new Account(x.Id, x.CompanyId, x.Number, x.Name, x.Type, true))];
                foreach (InvoiceEvent entry in data.Events)
                {
                    Invoice invoice = data.Invoices.Single(x => x.Id == entry.InvoiceId);
                    // Versions count per invoice from 1 without gaps: an invoice's third event
                    // must carry Version 3 because two of its events were seen before.
                    if (entry.Version != seen.Count(x => x.InvoiceId == invoice.Id) + 1
                        || entry.CompanyId != companyId)
                        throw new InvalidDataException("Rechnungs-/OP-Historie enthält eine Versionslücke.");
                    // Single throws InvalidOperationException on a missing or duplicated journal,
                    // which the catch turns into InvalidDataException; the copy is checked with
                    // Reversed cleared.
                    InvoiceJournal? journal = entry.JournalEntryId is null ? null :
                        data.Journal.Single(x => x.Journal.Id == entry.JournalEntryId).Journal with { Reversed = false };
                    switch (entry.Action)
                    {
                        case InvoiceAction.Registered:
                            // A replacing invoice may only follow the registration of the invoice
                            // it replaces; otherwise Single throws.
                            Invoice? replaced = invoice.ReplacesInvoiceId is null ? null :
                                registered.Single(x => x.Id == invoice.ReplacesInvoiceId);
                            // Booking 10 March after a replaced invoice last dated 15 March
                            // requires a registration date of exactly 15 March.
                            DateOnly minimumDate = replaced is null ? invoice.BookingDate :
                                new[] { invoice.BookingDate, InvoiceRules.Project(replaced, seen, DateOnly.MaxValue).LastDate }.Max();
                            // Rejecting a second registration of the same invoice makes the count
                            // check after the loop meaningful.
                            if (entry.Date != minimumDate
                                || registered.Any(x => x.Id == invoice.Id))
                                throw new InvalidDataException("Ungültige Rechnungserfassungshistorie.");
                            InvoiceRules.ValidateRegistration(invoice, registered, seen);
                            InvoiceRules.ValidateInvoiceJournal(invoice,
                                data.Journal.Single(x => x.Journal.Id == invoice.JournalEntryId).Journal with { Reversed = false });
                            registered.Add(invoice);
                            break;
                        case InvoiceAction.Payment:
                        case InvoiceAction.CreditOffset:
                        case InvoiceAction.Discount:
                            if (!registered.Any(x => x.Id == invoice.Id))
                                throw new InvalidDataException("OP-Zuordnung ohne Rechnungserfassung.");
                            InvoiceRules.ValidateAllocation(new InvoiceAllocation(
                                    invoice.Id,
                                    entry.Action,
                                    entry.Amount,
                                    entry.JournalEntryId,
                                    entry.CashAccountId,
                                    entry.CreditInvoiceId,
                                    entry.Date,
                                    entry.TaxReviewed,
                                    entry.Note),
                                invoice, registered, seen, journal!,
                                invoiceCreditAccounts);
                            break;
                        case InvoiceAction.Undo:
                            // The event being undone must already be among this company's seen
                            // events.
                            InvoiceRules.ValidateUndo(
                                seen.Single(x => x.Id == entry.ReversesEventId),
                                invoice, registered, seen, entry.Date, entry.Note);
                            break;
                        case InvoiceAction.Void:
                            InvoiceRules.ValidateVoid(invoice, registered, seen, entry.Date, entry.Note);
                            break;
                        default:
                            throw new InvalidDataException("Unbekannter Rechnungsvorgang.");
                    }
                    // Added only after its checks pass, so an event never validates against
                    // itself.
                    seen.Add(entry);
                }
                // Since duplicates were rejected, equal counts mean every catalog invoice has a
                // registration event.
                if (registered.Count != data.Invoices.Count)
                    throw new InvalidDataException("Rechnungserfassungshistorie ist unvollständig.");
                // Projection over all events decides whether an invoice ended voided; only
                // non-voided invoices must keep a journal that passes RequireJournal.
                foreach (Invoice invoice in data.Invoices)
                    if (!InvoiceRules.Project(invoice, data.Events, DateOnly.MaxValue).Voided)
                        InvoiceRules.RequireJournal(companyId, data.Journal.Single(x =>
                            x.Journal.Id == invoice.JournalEntryId).Journal);
                // Events still active after the full history that reference a journal must point
                // to journals passing the same check.
                foreach (InvoiceEvent entry in InvoiceRules.Active(data.Events, DateOnly.MaxValue)
                             .Where(x => x.JournalEntryId is not null))
                    InvoiceRules.RequireJournal(companyId, data.Journal.Single(x =>
                        x.Journal.Id == entry.JournalEntryId).Journal);
            }
        }
        catch (Exception e) when (e is Domain.DomainValidationException or InvalidOperationException)
        {
            // InvalidDataException thrown above is outside the filter and passes unchanged; rule
            // and lookup failures are wrapped with the original as inner exception.
            throw new InvalidDataException("Rechnungen/OP haben die Historien-/Betrags-/Verknüpfungsprüfung nicht bestanden.", e);
        }
    }
}
