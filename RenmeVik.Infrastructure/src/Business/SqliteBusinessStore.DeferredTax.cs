/*
 * Handles period closing and the tax postings that fall due for issued sales documents.
 * CashSnapshot replays posted entries on a cash account and yields a balance, an entry count and a
 * SHA-256 proof. The closing preview computes a report inside a deferred SQLite transaction.
 * Completion recomputes that report inside WriteAsync, requires its fingerprint to be unchanged,
 * closes periods and appends a receipt. SyncDeferredTaxAsync moves output tax from a deferred
 * account to tax accounts as it becomes due and records a tax-settlement. For documents without
 * advances, it then calls ReviewStandardInvoiceTaxAsync, which writes an automatic UStVA review.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Vat;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore {
    /// <summary>
    /// The balance is checked only at the end of each day, so a dip within a day passes if the day
    /// ends non-negative. For example, day one at +100 and day two at −30 give 70, while day two at
    /// −150 gives −50 and throws.
    /// </summary>
    public static ( decimal, long, string ) CashSnapshot( BusinessCatalog data, Guid account, DateOnly date ) {
        var entries = data.Invoices.Journal.Where( x => x.Journal.Posted && x.Journal.Date <= date && x.Journal.Lines.Any( l => l.AccountId == account ) ).OrderBy( x => x.Journal.Date ).ThenBy( x => x.Journal.Id ).ToArray();
        var balance = 0m;
        foreach ( var day in entries.GroupBy( x => x.Journal.Date ) ) {
            balance += day.SelectMany( x => x.Journal.Lines ).Where( x => x.AccountId == account ).Sum( x => x.Debit - x.Credit );
            if ( balance < 0m )
                throw new DomainValidationException( $"Kasse weist am {day.Key:dd.MM.yyyy} einen negativen Buchbestand aus. Zuerst berichtigen." );
        }
        // The entries are sorted by date and id before serializing, so the same entries always
        // yield the same hex hash.
        var proof = SHA256.HashData( Encoding.UTF8.GetBytes( JsonSerializer.Serialize( entries.Select( x => x.Journal ) ) ) );
        return ( balance, entries.Length, Convert.ToHexString( proof ) );
    }
    public async Task<ClosingReport> PreviewClosingAsync( Guid company, ClosingRequest request, CancellationToken ct = default ) {
        await using var db = await contextFactory.CreateDbContextAsync( ct );
        await db.Database.OpenConnectionAsync( ct );
        // The deferred transaction keeps ReadAsync and ClosingIntoAsync on one consistent view,
        // and UseTransactionAsync makes EF use the same transaction.
        await using var tx = ( (SqliteConnection)db.Database.GetDbConnection() ).BeginTransaction( true );
        await using var scope = await db.Database.UseTransactionAsync( tx, ct );
        var report = await ClosingIntoAsync( db, await ReadAsync( db, company, ct ), request, ct );
        await tx.CommitAsync( ct );
        return report;
    }
    public Task<ClosingReceipt> CompleteClosingAsync( Guid company, long revision, ClosingRequest request, string fingerprint, CancellationToken ct = default )
        => WriteAsync( company, revision, async ( db, data ) => {
            var report = await ClosingIntoAsync( db, data, request, ct );
            // The caller passes the fingerprint from its preview, so any change to the sources
            // between preview and completion rejects the closing.
            if ( report.Fingerprint != fingerprint ) throw new DomainValidationException( "Abschlussquellen oder Prüfangaben geändert. Prüfung erneut berechnen." );
            if ( !report.CanClose ) throw new DomainValidationException( string.Join( "\n", report.Findings.Where( x => x.Blocking ).Select( x => $"{x.Area}: {x.Message}" ) ) );
            // Only periods lying wholly inside From..Until are closed, and a period straddling
            // either bound stays open.
            foreach ( var p in await db.AccountingPeriods.Where( x => x.CompanyId == company && x.StartsOn >= request.From && x.EndsOn <= request.Until ).ToArrayAsync( ct ) )
                p.IsClosed = true;
            if ( request.WholeYear )
                ( await db.FiscalYears.SingleAsync( x => x.CompanyId == company && x.StartsOn == request.From && x.EndsOn == request.Until, ct ) ).IsClosed = true;
            // Changes are saved before the receipt is appended.
            await db.SaveChangesAsync( ct );
            var receipt = new ClosingReceipt( Guid.NewGuid(), request, report.Fingerprint, Actor, time.GetUtcNow() );
            await AppendAsync( db, data, receipt.Id, "closing", receipt, ct );
            return receipt;
        }, ct );
    /// <summary>
    /// Every kind not listed, including a plain invoice, gets "RE-".
    /// </summary>
    static string Prefix( SalesKind kind ) => kind switch {
        SalesKind.Offer => "AN-",
        SalesKind.Order => "AU-",
        SalesKind.Delivery => "LS-",
        SalesKind.Advance => "AB-",
        SalesKind.FinalInvoice => "SR-",
        _ => "RE-"
    };
    /// <summary>
    /// Builds one bucket per tax account: the document's tax minus the tax that the referenced
    /// advances carry on the same account. For example, 190 less 100 from advances gives 90.
    /// Buckets at or below zero are dropped, and an advance id with no matching document makes
    /// Single throw.
    /// </summary>
    static ( Guid, decimal )[] SettlementBuckets( BusinessCatalog data, SalesDocument d ) {
        var advances = ( d.Advances ?? Array.Empty<Guid>() ).Select( id => data.Documents.Single( x => x.Id == id ) ).ToArray();
        return d.Lines.Where( x => x.TaxAccountId.HasValue ).GroupBy( x => x.TaxAccountId )
            .Select( g => ( g.Key!.Value, g.Sum( x => x.Tax ) - advances.SelectMany( x => x.Lines ).Where( x => x.TaxAccountId == g.Key ).Sum( x => x.Tax ) ) )
            .Where( x => x.Item2 > 0m ).ToArray();
    }
    async Task SyncDeferredTaxAsync( LedgerDbContext db, Guid company, Guid invoiceId, DateOnly date, CancellationToken ct, SalesDocument? explicitDocument = null ) {
        var data = await ReadAsync( db, company, ct );
        // An explicit document wins; otherwise the issued invoice or final invoice is looked up,
        // and SingleOrDefault throws if more than one matches.
        var d = explicitDocument ?? data.Documents.SingleOrDefault( x => x.InvoiceId == invoiceId && x.Kind is SalesKind.Invoice or SalesKind.FinalInvoice && x.State == DocumentState.Issued );
        if ( d?.Assurance is not { } assurance ) return;
        // A document with no tax skips the settlement and goes straight to the review.
        if ( d.Tax == 0m ) {
            await ReviewStandardInvoiceTaxAsync( db, company, d, ct );
            return;
        }
        // Projecting to DateOnly.MaxValue counts every payment event recorded so far.
        var item = d.InvoiceId.HasValue ? InvoiceRules.Project( data.Invoices.Invoices.Single( x => x.Id == d.InvoiceId ), data.Invoices.Events, DateOnly.MaxValue ) : null;
        var advances = ( d.Advances ?? Array.Empty<Guid>() ).Select( id => data.Documents.Single( x => x.Id == id ) ).ToArray();
        var buckets = SettlementBuckets( data, d );
        // Under Ist-Versteuerung only the paid share of each bucket is due, for example a bucket of
        // 190 with 595 paid on 1190 gross gives 95. Other methods take the full bucket. With no
        // invoice, paid counts as 0, so the target is 0.
        var target = buckets.Select( x => assurance.Method != TaxationMethod.Received ? x.Item2 : BusinessRules.Round( x.Item2 * ( item?.Paid ?? 0m ) / ( item?.Invoice.Gross ?? 1m ) ) ).ToArray();
        var previous = data.Latest<TaxSettlement>( "tax-settlement" ).SingleOrDefault( x => x.DocumentId == d.Id );
        // Under Soll-Versteuerung the tax date applies. It must not be in the future, and it is never
        // earlier than the document's posting date.
        if ( assurance.Method == TaxationMethod.Agreed ) {
            date = assurance.TaxDate;
            if ( date > DateOnly.FromDateTime( time.GetLocalNow().DateTime ) ) throw new DomainValidationException( "Leistung/Steuerdatum liegt noch in der Zukunft. Später ausdrücklich steuerlich umbuchen." );
            if ( date < d.EffectivePostingDate ) date = d.EffectivePostingDate;
        }
        if ( assurance.DeferredTaxAccount is Guid deferred ) {
            // A target below an earlier settled amount is never reversed automatically. The old
            // settlement is re-saved with NeedsReview instead, unless its reviewed fingerprint
            // matches the invoice's latest journal entry.
            if ( previous is not null && target.Where( ( x, i ) => x < previous.Amounts[i] ).Any() ) {
                var entry = data.Invoices.Events.LastOrDefault( x => x.InvoiceId == d.InvoiceId && x.JournalEntryId.HasValue )?.JournalEntryId;
                if ( entry is Guid source && previous.ReviewedFingerprint == EuerHistory.Fingerprint( data, source ) ) return;
                await AppendAsync( db, data, d.Id, "tax-settlement", previous with { Date = date, NeedsReview = true }, ct );
                return;
            }
            var lines = new List<JournalLine>();
            for ( var i = 0; i < buckets.Length; i++ ) {
                // Only the change since the last settlement is posted. For example, a target of 95
                // after 50 posts 45, debiting the deferred account and crediting the tax account.
                var delta = target[i] - ( previous?.Amounts[i] ?? 0m );
                if ( delta != 0m ) {
                    lines.Add( new( deferred, delta, 0m ) );
                    lines.Add( new( buckets[i].Item1, 0m, delta ) );
                }
            }
            // Nothing is posted when every delta is zero.
            if ( lines.Count > 0 )
                await PostIntoAsync( db, company, date, "UST-" + d.Number, "Fälligkeit Umsatzsteuer: " + assurance.TaxEvidence, lines, Actor, ct );
        }
        // Re-read after posting so the appended settlement sees the current data.
        data = await ReadAsync( db, company, ct );
        // The settlement is recorded even when no deferred account is set.
        await AppendAsync( db, data, d.Id, "tax-settlement", new TaxSettlement( d.Id, target, date, false, "" ), ct );
        // Documents settled against advances get no automatic review.
        if ( advances.Length != 0 ) return;
        await ReviewStandardInvoiceTaxAsync( db, company, d, ct );
    }
    /// <summary>
    /// Records the UStVA review of an issued invoice's journal entry when the approved tax policy
    /// taxes its tax date by agreed amounts (Soll) and every line is a 19 % or 7 % sale: revenue
    /// lines go to Kz81/Kz86 and their tax lines to the control values T81/T86. Any other invoice
    /// is left to the manual review that the closing check asks for. The link event names the
    /// review version written.
    /// </summary>
    async Task ReviewStandardInvoiceTaxAsync( LedgerDbContext db, Guid company, SalesDocument d, CancellationToken ct ) {
        // The journal, the assurance and a tax-date year supported by VatForm are all required.
        if ( d.JournalId is not Guid journal || d.Assurance is not { } assurance || !VatForm.Years.Contains( assurance.TaxDate.Year ) ) return;
        var vat = await SqliteVatStore.ReadAsync( db, company, ct );
        // The policy method whose range covers the tax date must be Agreed, and overlapping ranges
        // make SingleOrDefault throw.
        if ( vat.Policy is not { Approved: true } policy || policy.Methods.SingleOrDefault( x => x.From <= assurance.TaxDate && assurance.TaxDate <= x.Until )?.Method != TaxationMethod.Agreed ) return;
        var codes = new Dictionary<Guid, string>();
        foreach ( var line in d.Lines ) {
            // Only output VAT at 1900 or 700 basis points maps to a code; any other line ends the
            // method without a review.
            var code = line.Category != TaxCategory.OutputVat ? null : line.RateBasisPoints switch { 1900 => "81", 700 => "86", _ => null };
            // One account must always lead to the same code.
            if ( code is null || codes.GetValueOrDefault( line.AccountId, code ) != code || line.TaxAccountId is Guid t && codes.GetValueOrDefault( t, "T" + code ) != "T" + code ) return;
            codes[line.AccountId] = code;
            if ( line.TaxAccountId is Guid tax ) codes[tax] = "T" + code;
        }
        // Single throws if the document's journal is not found in the VAT data.
        var source = vat.Journals.Single( x => x.Id == journal );
        var evidence = $"Ausgestellte Rechnung {d.Number}, Steuerdatum {assurance.TaxDate:dd.MM.yyyy}, Sollversteuerung";
        // Credit minus debit makes revenue and tax credits positive, so a credit of 1000 is
        // assigned as 1000.
        var rows = source.Lines.Where( x => codes.ContainsKey( x.AccountId ) ).Select( x => new VatAssignment( x.Position, codes[x.AccountId], assurance.TaxDate, x.Credit - x.Debit, null, evidence ) ).ToArray();
        var year = assurance.TaxDate.Year;
        // The expected version is the last review version for this journal and year, or 0 when
        // none exists.
        var review = await new SqliteVatStore( contextFactory, Actor ).SaveReviewIntoAsync( db, company, year, journal, vat.ReviewHistory.LastOrDefault( x => x.JournalId == journal && x.Year == year )?.Version ?? 0, policy.Version, false, "Automatisch aus der ausgestellten Rechnung " + d.Number, rows, ct );
        // Store data is read again so the link event is appended after the review's changes.
        await AppendAsync( db, await ReadAsync( db, company, ct ), d.Id, "tax-review-link", new AutoTaxReview( journal, review.Version, year ), ct );
    }
    public SqliteBusinessStore( IDbContextFactory<LedgerDbContext> factory, string actor, TimeProvider? clock = null, ILocalEInvoiceEngine? invoiceEngine = null ) {
        contextFactory = factory;
        actorName = actor;
        eInvoiceEngine = invoiceEngine;
        // Without a clock, system time is used.
        time = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Recomputed on each access through BusinessRules.Text with a limit of 200.
    /// </summary>
    string Actor => BusinessRules.Text( actorName, 200, "Akteur", false );
}
