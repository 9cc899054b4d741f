/*
 * Runs two writes through WriteAsync for one company and revision. One recognizes tax for an
 * issued invoice that has an assurance and uses agreed taxation. The other validates a value,
 * requires the schema migration when newer document fields are set, and refuses changes touching
 * closed EÜR years before appending an event.
 */
using System.Text.Json;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : RenmeVik.Application.Business.IBusinessStore
{
    /// <summary>
    /// The invoice's assurance supplies the tax date for the deferred-tax sync. A missing InvoiceId
    /// is passed on as Guid.Empty.
    /// </summary>
    public Task RecognizeTaxAsync(Guid company, long revision, Guid document, CancellationToken ct = default) => WriteAsync(company, revision, async (db, data) =>
    {
        var invoice = data.Documents.SingleOrDefault(x => x.Id == document && x.State == DocumentState.Issued && x.Assurance is not null) ?? throw new DomainValidationException("Ausgestellte Rechnung mit Prüfstand wählen.");
        if (invoice.Assurance!.Method != TaxationMethod.Agreed) throw new DomainValidationException("Bei Ist-Versteuerung bestimmt die geprüfte Zahlungszuordnung die Steuerfälligkeit; keine Leistungsumbuchung ausführen.");
        await SyncDeferredTaxAsync(db, company, invoice.InvoiceId ?? Guid.Empty, invoice.Assurance.TaxDate, ct, invoice);
        return true;
    }, ct);
    public Task SaveAsync<T>(Guid company, long revision, Guid id, string kind, T value, CancellationToken ct = default) => WriteAsync(company, revision, async (db, data) =>
    {
        if (id == Guid.Empty) throw new DomainValidationException("Datensatzidentität fehlt.");
        const string Required = "20261031200000_DocumentConvenience";
        ValidateSave(data, id, kind, value!);
        // A non-empty article code or supplier number, or a document title, note or alternate
        // recipient, needs the migration named above to be applied first.
        var convenience = value is Article article && (article.Code.Length > 0 || article.SupplierArticleNumber.Length > 0)
            || value is SalesDocument document && (document.Title.Length > 0 || document.PublicNote.Length > 0 || document.AlternateRecipient.Length > 0);
        if (convenience && !(await db.Database.GetAppliedMigrationsAsync(ct)).Contains(Required)) throw new DomainValidationException("Datei vor Speicherung der neuen Dokumentangaben mit der aktuellen Programmfassung öffnen und aktualisieren.");
        // EÜR values give their year. Everything else gives 0 and skips the lock check, unless it
        // is a timing.
        var year = value switch { EuerPaymentReview r => r.Year, EuerMapping m => m.Year, Application.Business.EuerAdjustment a => a.Year, EuerTiming t => t.TargetYear, _ => 0 };
        var years = new HashSet<int>();
        if (year > 0) years.Add(year);
        var timing = value as EuerTiming;
        // A timing also checks its journal's year. For example, TargetYear 2024 on a 2023 journal
        // checks both years.
        if (timing is not null) years.Add(data.Invoices.Journal.Single(x => x.Journal.Id == timing.JournalId).Journal.Date.Year);
        if (year > 0)
        {
            // The last stored Year or TargetYear for this id and kind is added, so moving a record
            // out of a closed year also fails.
            if (data.Events.LastOrDefault(x => x.EntityId == id && x.Kind == kind) is { Json: var stored })
                using (var old = JsonDocument.Parse(stored))
                    if (old.RootElement.TryGetProperty("Year", out var previous) || old.RootElement.TryGetProperty("TargetYear", out previous)) years.Add(previous.GetInt32());
        }
        // A fiscal year blocks the save if it is closed and overlaps any day of that calendar
        // year.
        foreach(var fiscalYear in years)
            if(await db.FiscalYears.AnyAsync(x=>x.CompanyId==company&&x.IsClosed&&x.StartsOn<=new DateOnly(fiscalYear,12,31)&&x.EndsOn>=new DateOnly(fiscalYear,1,1),ct))
                throw new DomainValidationException("Ein betroffenes EÜR-Jahr ist gesperrt. Vor einer nachgewiesenen Berichtigung das Geschäftsjahr ausdrücklich wieder öffnen.");
        await AppendAsync(db, data, id, kind, value, ct);
        return true;
    }, ct);
}
