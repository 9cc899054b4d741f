/*
 * Cancels issued sales documents and resolves open tax decisions on them, each as a write run
 * through WriteAsync for a company and revision. Cancellation checks the document and date, voids
 * any linked invoice, moves settled tax back against the deferred tax account, and posts a mirror
 * of the original journal entry with each line's two amounts swapped. It then appends a
 * cancellation record carrying a rendered PDF and a cancelled copy of the document. Tax resolution
 * either marks the open settlement as reviewed or recomputes it from the paid share of the invoice
 * and posts the differences. The catalog is re-read with ReadAsync between appends so each append
 * sees the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Reports;
using RenmeVik.Domain;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    public Task CancelAsync(Guid company, long revision, Guid id, DateOnly date, string reason, bool reviewed, CancellationToken ct = default)
        => WriteAsync(company, revision, (db, data) => CancelDocumentAsync(db, data, company, id, reviewed, date, reason, ct), ct);

    public Task ResolveTaxAsync(Guid company, long revision, Guid document, bool keepDue, DateOnly date, string evidence, CancellationToken ct = default)
        => WriteAsync(company, revision, (db, data) => SettleTaxDecisionAsync(db, data, company, document, keepDue, date, evidence, ct), ct);

    private async Task<bool> CancelDocumentAsync(LedgerDbContext db, BusinessCatalog data, Guid company, Guid id, bool reviewed, DateOnly date, string reason, CancellationToken ct)
    {
        SalesDocument d = data.Documents.SingleOrDefault(x => x.Id == id)
            ?? throw new DomainValidationException("Dokument fehlt.");
        // Needs the reviewed flag, an Issued state, and a date from the document date up to
        // today's local date; for a document dated the 10th with today the 15th, both the 9th and
        // the 16th are rejected.
        if (!reviewed || d.State != DocumentState.Issued || date < d.Date || date > DateOnly.FromDateTime(time.GetLocalNow().DateTime))
        {
            throw new DomainValidationException("Ausgestelltes Dokument, Korrekturdatum und Freigabe prüfen.");
        }

        BusinessRules.Text(reason, 1000, "Stornogrund");
        // Any issued document that names this one as its source or lists it among its advances
        // blocks cancellation; a null advances list counts as no reference.
        if (data.Documents.Any(x => x.State == DocumentState.Issued && (x.SourceId == id || (x.Advances?.Contains(id) ?? false))))
        {
            throw new DomainValidationException("Zuerst ausgestellte Folgedokumente korrigieren.");
        }

        if (d.InvoiceId.HasValue)
        {
            // The void runs on the same db context and invoice data, so it becomes part of this
            // write.
            await new SqliteInvoiceStore(contextFactory, Actor, time).VoidIntoAsync(db, data.Invoices, d.InvoiceId.Value, date, reason, ct);
        }

        Guid? journal = null;
        if (d.JournalId.HasValue)
        {
            // Tax is moved back only when the document has a deferred tax account and a settlement
            // exists for it.
            if (d.Assurance?.DeferredTaxAccount is Guid deferredTaxAccount)
            {
                TaxSettlement? taxSettlement = data.Latest<TaxSettlement>("tax-settlement").SingleOrDefault(x => x.DocumentId == d.Id);
                if (taxSettlement != null)
                {
                    (Guid, decimal)[] buckets = SettlementBuckets(data, d);
                    List<JournalLine> journalLines = new List<JournalLine>();
                    // Settlement amounts line up by index with the buckets; amounts [19, 0] give
                    // one pair of lines for the first bucket only, because zero and negative
                    // amounts are skipped.
                    for (int i = 0; i < buckets.Length; i++)
                    {
                        decimal amount = taxSettlement.Amounts[i];
                        if (amount > 0m)
                        {
                            journalLines.Add(new JournalLine(buckets[i].Item1, amount, 0m));
                            journalLines.Add(new JournalLine(deferredTaxAccount, 0m, amount));
                        }
                    }

                    // Nothing is posted when no bucket had a positive settled amount.
                    if (journalLines.Count > 0)
                    {
                        await PostIntoAsync(db, company, date, "ST-UST-" + d.Number, "Steuerumbuchung zum Storno " + d.Number, journalLines, Actor, ct, null, null);
                    }
                }
            }

            // Single throws if the document's journal is not among the invoice journals; an entry
            // that is reversed or is itself a reversal cannot be cancelled again.
            InvoiceJournalChoice invoiceJournalChoice = data.Invoices.Journal.Single(x => x.Journal.Id == d.JournalId);
            if (invoiceJournalChoice.Journal.Reversed || invoiceJournalChoice.Journal.ReversesId.HasValue)
            {
                throw new DomainValidationException("Originalbuchung wurde bereits storniert.");
            }

            // The mirror entry passes the original journal id as its last argument, and its id is
            // stored in the cancellation record.
            journal = await PostIntoAsync(db, company, date, "ST-" + d.Number, "Storno " + d.Number, invoiceJournalChoice.Journal.Lines.Select(x => new JournalLine(x.AccountId, x.Credit, x.Debit)).ToArray(), Actor, ct, null, d.JournalId);
        }

        BusinessCancellation cancellation = new BusinessCancellation(id, date, reason, journal, BusinessPdf.Render(
            new ExportTable(
                "Stornierung " + d.Number,
                "",
                $"{d.Sender}\n\n{d.Recipient}\n\nOriginaldatum {d.Date:dd.MM.yyyy} · Stornodatum {date:dd.MM.yyyy}\n{reason}",
                ["Original netto", "Original Steuer", "Original brutto"],
                [[d.Net, d.Tax, d.Gross]]),
            "Original und Stornonachweis zusammen aufbewahren.",
            null));
        await AppendAsync(db, data, d.Id, "cancellation", cancellation, ct);
        // Re-read so that the document append builds on a catalog that already holds the
        // cancellation record.
        data = await ReadAsync(db, company, ct);
        await AppendAsync(db, data, d.Id, "document", d with
        {
            State = DocumentState.Cancelled,
            CancellationReason = reason
        }, ct);
        return true;
    }

    private async Task<bool> SettleTaxDecisionAsync(LedgerDbContext db, BusinessCatalog data, Guid company, Guid document, bool keepDue, DateOnly date, string evidence, CancellationToken ct)
    {
        BusinessRules.Text(evidence, 1000, "Steuerlicher Korrektur-/Beibehaltungsnachweis");
        // Single throws unless exactly one issued document has this id.
        SalesDocument d = data.Documents.Single(x => x.Id == document && x.State == DocumentState.Issued);
        InvoiceAssurance invoiceAssurance = d.Assurance ?? throw new DomainValidationException("Prüfstand fehlt.");
        // Only a settlement still flagged NeedsReview can be decided.
        TaxSettlement taxSettlement = data.Latest<TaxSettlement>("tax-settlement").SingleOrDefault(x => x.DocumentId == d.Id && x.NeedsReview)
            ?? throw new DomainValidationException("Keine offene Steuerentscheidung für dieses Dokument.");
        if (date < taxSettlement.Date || date > DateOnly.FromDateTime(time.GetLocalNow().DateTime))
        {
            throw new DomainValidationException("Aktuelles gültiges Korrekturdatum wählen.");
        }

        // The fingerprint comes from the newest invoice event with a journal entry; Last throws
        // when there is none.
        string fingerprint = EuerHistory.Fingerprint(data, data.Invoices.Events.Last(x => x.InvoiceId == d.InvoiceId && x.JournalEntryId.HasValue).JournalEntryId!.Value);
        if (keepDue)
        {
            // Keeping the due tax leaves the amounts unchanged and only clears the review flag and
            // records the fingerprint.
            await AppendAsync(db, data, d.Id, "tax-settlement", taxSettlement with { NeedsReview = false, ReviewedFingerprint = fingerprint }, ct);
        }
        else
        {
            (Guid, decimal)[] buckets = SettlementBuckets(data, d);
            OpenItem item = InvoiceRules.Project(data.Invoices.Invoices.Single(x => x.Id == d.InvoiceId), data.Invoices.Events, DateOnly.MaxValue);
            // Each bucket's target is its value times paid over gross, rounded; a bucket of 190 on
            // a gross of 1190 with 595 paid gives 95.
            decimal[] array = buckets.Select(g => BusinessRules.Round(g.Item2 * item.Paid / item.Invoice.Gross)).ToArray();
            List<JournalLine> journalLines = new List<JournalLine>();
            for (int i = 0; i < buckets.Length; i++)
            {
                // A settled 190 against a target of 95 gives a difference of 95, posted as a
                // bucket and deferred-account pair; a negative difference keeps the same columns
                // with negative amounts.
                decimal difference = taxSettlement.Amounts[i] - array[i];
                if (difference != 0m)
                {
                    journalLines.Add(new JournalLine(buckets[i].Item1, difference, 0m));
                    journalLines.Add(new JournalLine(invoiceAssurance.DeferredTaxAccount!.Value, 0m, difference));
                }
            }

            if (journalLines.Count > 0)
            {
                await PostIntoAsync(db, company, date, "UST-KOR-" + d.Number, evidence, journalLines, Actor, ct, null, null);
            }

            // Re-read so the new settlement is appended on top of the correction entry.
            data = await ReadAsync(db, company, ct);
            await AppendAsync(db, data, d.Id, "tax-settlement", new TaxSettlement(d.Id, array, date, false, fingerprint), ct);
            await ReviewStandardInvoiceTaxAsync(db, company, d, ct);
        }

        data = await ReadAsync(db, company, ct);
        // Both branches log the decision under a fresh id, with the choice, date, evidence and
        // fingerprint.
        await AppendAsync(db, data, Guid.NewGuid(), "tax-decision", new
        {
            DocumentId = d.Id,
            KeepDue = keepDue,
            Date = date,
            Evidence = evidence,
            Fingerprint = fingerprint
        }, ct);
        return true;
    }
}
