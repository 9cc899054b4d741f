/*
 * Covers the write paths for recurring business work: switching an item's Active flag, running a
 * due booking template or recurring invoice, and recording a cash close, plus small predicates for
 * mappings, accounts and periods. Each write checks its input against the loaded catalog, then
 * records the new state as an appended event through AppendAsync. A run posts or drafts first and
 * only afterwards moves the template's NextDate forward. SetActiveAsync goes through WriteAsync
 * with the company and expected revision, while the other methods work on a context and catalog
 * the caller passes in.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore {
    /// <summary>
    /// Appends the latest article, booking template or recurring invoice again under its id and
    /// kind, with only Active changed.
    /// </summary>
    public Task SetActiveAsync(Guid company, long revision, Guid id, string kind, bool active, CancellationToken ct = default) => WriteAsync(company, revision, async (db, data) => {
        // Each kind looks up the latest item by id and copies it with only Active changed; a
        // missing id or any other kind string throws before anything is written.
        object item = kind switch {
            "article" => (data.Articles.SingleOrDefault(x => x.Id == id) ?? throw new DomainValidationException("Artikel fehlt.")) with {Active = active},
            "booking-template" => (data.BookingTemplates.SingleOrDefault(x => x.Id == id) ?? throw new DomainValidationException("Vorlage fehlt.")) with {Active = active},
            "recurring" => (data.Recurring.SingleOrDefault(x => x.Id == id) ?? throw new DomainValidationException("Vorlage fehlt.")) with {Active = active},
            _ => throw new DomainValidationException("Dieser Vorgang darf nicht direkt geschrieben werden.")};
        await AppendAsync(db, data, id, kind, item, ct);
        return true;
    }, ct);

    async Task<bool> RunBookingTemplateAsync(LedgerDbContext db, BusinessCatalog data, Guid company, Guid template, DateOnly due, bool reviewed, CancellationToken ct) {
        var item = data.BookingTemplates.SingleOrDefault(x => x.Id == template) ?? throw new DomainValidationException("Vorlage fehlt.");
        // Posting needs explicit review, an active template, the exact scheduled date and a date
        // no later than today. NextDate moves on after each run, so repeating the same call is
        // rejected rather than posting twice.
        if (!reviewed || !item.Active || due != item.NextDate || due > DateOnly.FromDateTime(time.GetLocalNow().DateTime)) throw new DomainValidationException("Fällige Vorlage und Datum prüfen und Buchung ausdrücklich freigeben.");
        // The document number is the template prefix followed by the due date as yyyyMMdd digits.
        await PostIntoAsync(db, company, due, $"{item.DocumentPrefix}-{due:yyyyMMdd}", item.Description, item.Lines, Actor, ct, null, null);
        // An AnchorDay of 0 means none is stored yet; the first run fixes it to the due date's day
        // and saves it, so later runs reuse that day.
        var anchor = item.AnchorDay == 0 ? due.Day : item.AnchorDay;
        await AppendAsync(db, data, item.Id, "booking-template", item with {LastRun = due, NextDate = BusinessRules.Next(due, item.IntervalMonths, anchor), AnchorDay = anchor}, ct);
        return true;
    }

    async Task<bool> RunRecurringInvoiceAsync(LedgerDbContext db, BusinessCatalog data, Guid company, Guid template, DateOnly due, CancellationToken ct) {
        var recurring = data.Recurring.SingleOrDefault(x => x.Id == template) ?? throw new DomainValidationException("Vorlage fehlt.");
        // Matching NextDate exactly keeps a processed date from producing a second draft.
        if (!recurring.Active || due != recurring.NextDate || due > DateOnly.FromDateTime(time.GetLocalNow().DateTime)) throw new DomainValidationException("Vorlage ist noch nicht fällig oder bereits verarbeitet.");
        var original = data.Documents.Single(x => x.Id == recurring.SourceDraftId);
        var partner = data.Invoices.Partners.Partners.SingleOrDefault(x => x.Id == original.PartnerId && x.IsActive) ?? throw new DomainValidationException("Kunde fehlt oder ist inaktiv.");
        // Copies the source draft as a fresh unposted draft dated on the due day, clearing number,
        // links and generated output. The due-date gap is kept: a source dated on the 1st and due
        // on the 15th gives 14 days, so the new draft falls due 14 days after due. A negative gap
        // is clamped to 0.
        var document = original with {
            Id = Guid.NewGuid(), Date = due, PostingDate = null, ServiceDate = due,
            DueDate = due.AddDays(Math.Max(0, original.DueDate.DayNumber - original.Date.DayNumber)),
            PartnerVersion = partner.Version, State = DocumentState.Draft, Number = "", Pdf = null, Recipient = "",
            InvoiceId = null, JournalId = null, SourceId = null, Advances = null, ReviewNote = "",
            ServiceUntil = original.ServiceUntil is null ? null : due.AddDays(original.ServiceEnd.DayNumber - original.ServiceDate.DayNumber),
            Assurance = null, EInvoiceXml = null, TechnicalReport = "", CustomerOrderNumber = "", PaymentQr = null};
        // Payment text is rebuilt only when terms carry a template, using the profile valid on the
        // new date, with empty strings where no profile exists.
        if (document.Terms is {} terms && !string.IsNullOrEmpty(terms.Template)) document = document with {PaymentText = PaymentTermRules.Render(terms, "", document.Gross, document.DueDate, data.ProfileOn(document.Date)?.Iban ?? "", partner.Profile.Name, data.ProfileOn(document.Date)?.LegalName ?? "")};
        ValidateSave(data, document.Id, "document", document);
        await AppendAsync(db, data, document.Id, "document", document, ct);
        // Reloads the catalog so the template update is appended against state that already
        // contains the new draft.
        data = await ReadAsync(db, company, ct);
        var anchor = recurring.AnchorDay == 0 ? due.Day : recurring.AnchorDay;
        await AppendAsync(db, data, recurring.Id, "recurring", recurring with {LastRun = due, NextDate = BusinessRules.Next(due, recurring.IntervalMonths, anchor), AnchorDay = anchor}, ct);
        return true;
    }

    async Task<bool> CloseCashAsync(LedgerDbContext db, BusinessCatalog data, Guid company, CashClose close, CancellationToken ct) {
        var today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);
        // Rejects an unset id or date, a future date, or an account not listed as a cash account.
        if (close.Id == Guid.Empty || close.Date == default || close.Date > today || !data.Finance.CashAccounts.Contains(close.AccountId)) throw new DomainValidationException("Kasse und gültigen vergangenen/heutigen Abschlusstag wählen.");
        CheckAccounts(data, [close.AccountId]);
        BusinessRules.Money(close.Counted, false);
        // Closes per account must move forward: any existing close on the same or a later date
        // blocks this one.
        if (close.Counted < 0 || data.Latest<CashClose>("cash-close").Any(x => x.AccountId == close.AccountId && x.Date >= close.Date)) throw new DomainValidationException("Kassenabschlüsse müssen zeitlich vorwärts erfolgen; gezählter Bestand darf nicht negativ sein.");
        var (expected, revision, hash) = CashSnapshot(data, close.AccountId, close.Date);
        // The caller's expected balance, journal revision and hash must still match the current
        // journal, so counting against a stale cash book fails.
        if (close.Expected != expected || close.JournalRevision != revision || close.JournalHash != hash) throw new DomainValidationException("Kassenbuch wurde geändert. Bestand neu ermitteln und erneut zählen.");
        // A written reason is required only when the counted amount differs from the expected one.
        if (close.Counted != close.Expected) BusinessRules.Text(close.Reason, 1000, "Begründung der Kassendifferenz", false);
        if (close.Counts.Count > 0) {
            decimal[] coins = [0.01m, 0.02m, 0.05m, 0.10m, 0.20m, 0.50m, 1m, 2m, 5m, 10m, 20m, 50m, 100m, 200m, 500m];
            // Each denomination may appear once, quantities run from 0 to 1,000,000, and the sum
            // must equal Counted; for example 3 × 0.50 plus 1 × 5 must give 6.50.
            if (close.Counts.Any(x => !coins.Contains(x.Denomination) || x.Quantity < 0 || x.Quantity > 1000000) || close.Counts.Select(x => x.Denomination).Distinct().Count() != close.Counts.Count || close.Counts.Sum(x => x.Denomination * x.Quantity) != close.Counted) throw new DomainValidationException("Zählprotokoll stimmt nicht mit dem gezählten Bestand überein.");
        }
        // The lock row is inserted before the event is appended; the interpolated values go to the
        // database as parameters.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO BusinessCashLocks(Id,CompanyId,AccountId,ClosedOn) VALUES({close.Id},{company},{close.AccountId},{close.Date})", ct);
        // Actor and Timestamp are set here, replacing whatever the caller sent.
        await AppendAsync(db, data, close.Id, "cash-close", close with {Actor = Actor, Timestamp = time.GetUtcNow()}, ct);
        return true;
    }

    /// <summary>
    /// True when another entity's stored mapping targets the same account and year; the event JSON
    /// that does not deserialize to a mapping is skipped.
    /// </summary>
    static bool IsConflictingMapping(BusinessEvent x, Guid id, EuerMapping mapping) => x.EntityId != id && JsonSerializer.Deserialize<EuerMapping>(x.Json) is {} other && other.AccountId == mapping.AccountId && other.Year == mapping.Year;

    /// <summary>
    /// Accepts only the requested account when it is active, of asset type and not used as any
    /// partner's personal account.
    /// </summary>
    static bool IsFreeAssetAccount(Account x, Guid accountId, BusinessCatalog data) => x.Id == accountId && x.IsActive && x.Type == AccountType.Asset && !data.Invoices.Partners.PersonalAccounts.Any(p => p.AccountId == accountId);

    /// <summary>
    /// Converts decimal debit and credit to cents and stores n as the line position.
    /// </summary>
    static JournalLineRow ToLineRow(JournalEntry journal, Guid company, JournalLine x, int n) => new() {JournalEntryId = journal.Id, CompanyId = company, Position = n, AccountId = x.AccountId, DebitCents = MoneyCents.FromDecimal(x.Debit), CreditCents = MoneyCents.FromDecimal(x.Credit)};

    /// <summary>
    /// Matches a fiscal year whose start and end equal the request exactly and that is still open.
    /// </summary>
    static bool IsOpenRequestedYear(FiscalYearRow x, ClosingRequest r) => x.StartsOn == r.From && x.EndsOn == r.Until && !x.IsClosed;

    /// <summary>
    /// A period counts as locked if it or its fiscal year is closed; Single throws when that year
    /// is missing or appears twice.
    /// </summary>
    static bool IsPeriodLocked(AccountingPeriodRow x, FiscalYearRow[] years) => x.IsClosed || years.Single(y => y.Id == x.FiscalYearId).IsClosed;
}
