/*
 * Writes one company's business data. The booking and recurring-invoice entry points hand their
 * work to MutateAsync along with the company and revision. The helpers check sales lines and
 * partners, append hash-chained business events and post journal entries. Posting saves the entry
 * unposted first, then flags it posted in a separate update.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Partners;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    public Task RunBookingAsync(Guid company, long revision, Guid template, DateOnly due, bool reviewed, CancellationToken ct = default)
        => WriteAsync(company, revision, (db, data) => RunBookingTemplateAsync(db, data, company, template, due, reviewed, ct), ct);

    public Task GenerateRecurringAsync(Guid company, long revision, Guid template, DateOnly due, CancellationToken ct = default)
        => WriteAsync(company, revision, (db, data) => RunRecurringInvoiceAsync(db, data, company, template, due, ct), ct);

    private Task<T> WriteAsync<T>(Guid company, long revision, Func<LedgerDbContext, BusinessCatalog, Task<T>> action, CancellationToken ct)
        => MutateAsync(company, revision, action, ct);

    /// <summary>
    /// Line accounts must be Expense or Asset for incoming documents, Revenue for outgoing ones, or
    /// Liability when advance is set, and never a partner's personal account. Example: an outgoing
    /// line on a Revenue account with a Liability tax account passes, but fails if its tax account
    /// equals the line account.
    /// </summary>
    private static void CheckLineAccounts(BusinessCatalog data, IReadOnlyList<SalesLine> lines, bool incoming, bool advance = false, bool nonDeductible = false)
    {
        CheckAccounts(data, lines.SelectMany(x => x.TaxAccountId == null ? [x.AccountId] : new[] { x.AccountId, x.TaxAccountId.Value }));
        foreach (var line in lines)
        {
            // A set ArticleId must match an article of this company; a null one is allowed.
            if (line.ArticleId is not null && !data.Articles.Any(x => x.Id == line.ArticleId)) throw new DomainValidationException("Artikelbezug gehört nicht zu diesem Mandanten.");
            var a = data.Invoices.Accounts.Single(x => x.Id == line.AccountId);
            var wrongType = !advance ? incoming ? a.Type is not (AccountType.Expense or AccountType.Asset) : a.Type != AccountType.Revenue : a.Type != AccountType.Liability;
            if (wrongType || data.Invoices.Partners.PersonalAccounts.Any(p => p.AccountId == line.AccountId)) throw new DomainValidationException(advance ? "Abschlag benötigt ein separates Anzahlungsverbindlichkeitskonto und ein Umsatzsteuerkonto." : "Position benötigt ein passendes Erlös-/Aufwandskonto und ein getrenntes Umsatz-/Vorsteuerkonto.");
            // Incoming non-deductible lines skip the tax-account checks below, so their tax
            // account may be of any type.
            if (incoming && nonDeductible) continue;
            if (line.TaxAccountId is not { } tax) continue;
            // Advance lines use the same incoming flag here, so outgoing advances need a Liability
            // tax account.
            if (tax == line.AccountId || data.Invoices.Partners.PersonalAccounts.Any(x => x.AccountId == tax) || data.Invoices.Accounts.Single(x => x.Id == tax).Type != (incoming ? AccountType.Asset : AccountType.Liability)) throw new DomainValidationException(advance ? "Abschlag benötigt ein separates Anzahlungsverbindlichkeitskonto und ein Umsatzsteuerkonto." : "Position benötigt ein passendes Erlös-/Aufwandskonto und ein getrenntes Umsatz-/Vorsteuerkonto.");
        }
    }

    private static BusinessPartner Partner(BusinessCatalog data, SalesDocument d)
    {
        // Id, version and active flag must all match, so a partner edited since the draft fails
        // here, like an inactive or unknown one.
        var partner = data.Invoices.Partners.Partners.SingleOrDefault(x => x.Id == d.PartnerId && x.Version == d.PartnerVersion && x.IsActive) ?? throw new DomainValidationException("Partner fehlt, ist inaktiv oder wurde geändert. Entwurf erneut prüfen und Partnerstand übernehmen.");
        if (d.Kind == SalesKind.Incoming ? partner.Role != PartnerRole.Supplier : partner.Role != PartnerRole.Customer) throw new DomainValidationException("Passenden Kunden beziehungsweise Lieferanten wählen.");
        return partner;
    }

    internal async Task AppendAsync<T>(LedgerDbContext db, BusinessCatalog data, Guid id, string kind, T value, CancellationToken ct)
    {
        // The newest loaded event supplies the previous hash; with no events it is empty.
        var current = data.Events.LastOrDefault();
        var e = new BusinessEvent(0, id, kind, JsonSerializer.Serialize(value), current?.Hash ?? "", "", time.GetUtcNow(), Actor);
        // Hash ignores the Hash field, so a stored event can be verified by recomputing it from
        // its other fields.
        e = e with { Hash = Hash(data.CompanyId, e) };
        // The timestamp is stored in the same "O" format used for hashing, so recomputation
        // matches; interpolated values become SQL parameters.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO BusinessEvents(CompanyId,EntityId,Kind,Json,PreviousHash,Hash,Timestamp,Actor) VALUES({data.CompanyId},{id},{kind},{e.Json},{e.PreviousHash},{e.Hash},{e.Timestamp.ToString("O", CultureInfo.InvariantCulture)},{e.Actor})", ct);
    }

    /// <summary>
    /// The anonymous type fixes the property order; the SHA-256 digest is returned as uppercase
    /// hex, and the event Id is not part of the input.
    /// </summary>
    internal static string Hash(Guid company, BusinessEvent e)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { company, e.EntityId, e.Kind, e.Json, e.PreviousHash, Time = e.Timestamp.ToString("O", CultureInfo.InvariantCulture), e.Actor }))));

    internal static async Task<Guid> PostIntoAsync(LedgerDbContext db, Guid company, DateOnly date, string number, string text, IReadOnlyList<JournalLine> lines, string actor, CancellationToken ct, Guid? originalDocument = null, Guid? reversesId = null)
    {
        // The entry goes through the journal rules and lies in the company's booking period for the
        // date; the ledger guards then expect it staged unposted with its lines and one audit event,
        // and only afterwards flagged as posted.
        var entry = JournalEntry.Create(company, date, number, text, lines, reversesId);
        // If two of the company's periods cover the date, SingleOrDefault throws instead of
        // choosing one.
        var period = await db.AccountingPeriods.AsNoTracking().SingleOrDefaultAsync(x => x.CompanyId == company && x.StartsOn <= date && date <= x.EndsOn, ct) ?? throw new DomainValidationException("Für das Buchungsdatum besteht keine Buchungsperiode.");
        db.JournalEntries.Add(new JournalEntryRow { Id = entry.Id, CompanyId = company, AccountingPeriodId = period.Id, BookingDate = date, DocumentNumber = entry.DocumentNumber, Description = entry.Description, ReversesEntryId = reversesId, Lines = entry.Lines.Select((l, n) => ToLineRow(entry, company, l, n)).ToList() });
        db.AuditEvents.Add(new AuditEventRow { Id = Guid.NewGuid(), CompanyId = company, JournalEntryId = entry.Id, EventType = reversesId is null ? "JournalEntryPosted" : "JournalEntryReversed", ActorId = actor, TimestampUtc = DateTime.UtcNow, Details = JsonSerializer.Serialize(new { number, reversesId, originalDocument }) });
        await db.SaveChangesAsync(ct);
        await db.JournalEntries.Where(x => x.Id == entry.Id).ExecuteUpdateAsync(x => x.SetProperty(e => e.IsPosted, true), ct);
        // The tracked rows still hold IsPosted false after the direct update, so clearing keeps
        // later work on this context from reading them.
        db.ChangeTracker.Clear(); return entry.Id;
    }

    /// <summary>
    /// Record equality compares Pdf here, and Amounts in TaxSettlement, by reference, not by
    /// content.
    /// </summary>
    public sealed record BusinessCancellation(Guid DocumentId, DateOnly Date, string Reason, Guid? JournalId, byte[]? Pdf);
    public sealed record TaxSettlement(Guid DocumentId, IReadOnlyList<decimal> Amounts, DateOnly Date, bool NeedsReview = false, string ReviewedFingerprint = "");
    private sealed record AutoTaxReview(Guid JournalId, int Version, int Year = 2026);
    internal sealed record AdvanceTax(Guid DocumentId, IReadOnlyList<decimal> Amounts);
}
