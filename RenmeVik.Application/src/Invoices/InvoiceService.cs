/*
 * Checks the inputs of invoice operations and passes each call unchanged to an IInvoiceStore,
 * which does the loading and the changes. Every method first rejects an empty company id or other
 * record id. Methods that change data also reject a negative revision before the store sees it.
 * Loading returns one InvoiceCatalog with invoices, events, partners, journal choices, documents
 * and accounts.
 */
using RenmeVik.Application.Documents;
using RenmeVik.Application.Partners;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Invoices;

namespace RenmeVik.Application.Invoices;

public sealed record InvoiceDraft(Guid PartnerId, int PartnerVersion, InvoiceKind Kind,
    InvoiceNature Nature, string Number, DateOnly InvoiceDate, DateOnly DueDate,
    string ServiceDescription, string ReviewNote, Guid JournalEntryId, Guid? DocumentId,
    Guid? OriginalInvoiceId, IReadOnlyList<InvoiceLine> Lines);
public sealed record InvoiceJournalChoice(Domain.Invoices.InvoiceJournal Journal, string DocumentNumber, string Description)
{
    /// <summary>
    /// Joins date, document number and description with middle dots, e.g. a journal dated 3 March
    /// 2024 with number R-7 gives "03.03.2024 · R-7 · …".
    /// </summary>
    public string Label => $"{Journal.Date:dd.MM.yyyy} · {DocumentNumber} · {Description}";
}
public sealed record InvoiceCatalog(long Revision, IReadOnlyList<Invoice> Invoices,
    IReadOnlyList<InvoiceEvent> Events, PartnerCatalog Partners, IReadOnlyList<InvoiceJournalChoice> Journal,
    IReadOnlyList<DocumentInfo> Documents, IReadOnlyList<Account> Accounts);

public sealed class InvoiceService
{
    private IInvoiceStore store;
    public InvoiceService(IInvoiceStore store) => this.store = store;
    public Task<InvoiceCatalog> LoadAsync(Guid companyId, CancellationToken ct = default)
    { Require([companyId]); return store.LoadAsync(companyId, ct); }
    public Task<Guid> RegisterAsync(Guid companyId, long revision, InvoiceDraft draft, CancellationToken ct = default)
    { Require([companyId, draft.PartnerId, draft.JournalEntryId]); Revision(revision);
      // A partner version below 1, including the default 0, is rejected with a request to reload
      // the partner data.
      if (draft.PartnerVersion < 1) throw new DomainValidationException("Kunden-/Lieferantenstand neu laden.");
      return store.RegisterAsync(companyId, revision, draft, ct); }
    public Task AllocateAsync(Guid companyId, long revision, InvoiceAllocation command, CancellationToken ct = default)
    { Require([companyId, command.InvoiceId]); Revision(revision);
      // The amount must be above zero, no more than 92_233_720_368_547_758.07, and exact to the
      // cent: 12.345 differs from its value rounded to two places, so it fails, while 12.34
      // passes.
      if (!InvoiceRules.IsAllocation(command.Action) || command.Amount <= 0 || command.Amount > 92_233_720_368_547_758.07m || decimal.Round(command.Amount, 2) != command.Amount)
          throw new DomainValidationException("Zahlung, Skonto oder Korrekturverrechnung mit positivem Centbetrag erforderlich.");
      return store.AllocateAsync(companyId, revision, command, ct); }
    public Task UndoAsync(Guid companyId, long revision, Guid eventId, DateOnly date, string note, CancellationToken ct = default)
    { Require([companyId, eventId]); Revision(revision); return store.UndoAsync(companyId, revision, eventId, date, note, ct); }
    public Task VoidAsync(Guid companyId, long revision, Guid invoiceId, DateOnly date, string note, CancellationToken ct = default)
    { Require([companyId, invoiceId]); Revision(revision); return store.VoidAsync(companyId, revision, invoiceId, date, note, ct); }
    /// <summary>
    /// Throws as soon as any id is Guid.Empty; an empty id list passes.
    /// </summary>
    private static void Require(params Guid[] ids)
    {
        if (ids.Any(x => x == Guid.Empty)) throw new DomainValidationException("Mandant, Rechnung und zugehörigen Datensatz auswählen.");
    }
    /// <summary>
    /// Revision 0 is allowed; only negative values throw.
    /// </summary>
    private static void Revision(long revision)
    { if (revision < 0) throw new DomainValidationException("Ungültiger OP-Bearbeitungsstand."); }
}
