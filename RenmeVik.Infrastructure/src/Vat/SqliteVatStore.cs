/*
 * Keeps a company's VAT advance-return history as an append-only, hash-chained sequence of records
 * in SQLite through EF Core. The history holds settings, journal reviews and saved reports. Every
 * public operation runs inside Transaction. Writes first rebuild the whole workspace with
 * ReadAsync, check the caller's expected versions and the tax policy against it, and then call
 * Append, which seals the new row with the previous row's hash and raises the per-company counter.
 * ReadAsync replays every record in sequence order, re-verifies chain, seals and payloads, and
 * throws on the first inconsistency. Its fingerprint lets SaveReportAsync detect changes since a
 * preview was computed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenmeVik.Application.Vat;
using RenmeVik.Domain;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Vat;

/// <summary>
/// Record kinds are 1 for settings, 2 for journal reviews and 3 for saved reports; ReadAsync
/// rejects any other kind.
/// </summary>
public sealed class SqliteVatStore : IVatStore
{
    private readonly IDbContextFactory<LedgerDbContext> factory;
    /// <summary>
    /// Stamped into the Actor column of every row this instance appends, and so part of each row's
    /// seal.
    /// </summary>
    private readonly string actor;

    public SqliteVatStore(IDbContextFactory<LedgerDbContext> factory, string actor)
    {
        // The actor goes through VatCalculator.Text with 200 before it is kept, so whatever that
        // call rejects fails construction rather than a later write.
        VatCalculator.Text(actor, 200);
        this.factory = factory;
        this.actor = actor;
    }

    internal static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// Produces uppercase hex, the format stored in Sha256 and PreviousHash.
    /// </summary>
    internal static string Hash(byte[] value) => Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// A payload whose JSON is the literal null deserializes to null and is reported as an empty
    /// artifact instead of being returned.
    /// </summary>
    private static T Decode<T>(VatRecordRow row) where T : class
        => JsonSerializer.Deserialize<T>(row.Payload) ?? throw new InvalidDataException("Leeres UStVA-Prüfartefakt.");
    /// <summary>
    /// Compares serialized JSON bytes, so values count as equal only when every serialized property
    /// matches; used to compare recomputed inputs, results, policies, settings and reviews with
    /// stored snapshots.
    /// </summary>
    private static bool Equal<T>(T a, T b) => Bytes(a).AsSpan().SequenceEqual(Bytes(b));
    private static VatPolicy Policy(TaxRevisionRow row)
    {
        var c = SqliteConfigurationStore.ReadRevision(row.Payload, row.Sha256);
        return new(row.Version, c.Approved, c.ReviewNote,
            [.. c.Periods.Select(x => new VatMethod(x.From, x.Until, x.Method, x.Evidence))]);
    }
    /// <summary>
    /// The seal covers every column except Sha256 itself, with the payload as Base64 and
    /// PreviousHash linking to the prior row. ReadAsync recomputes it for each stored row, so
    /// renaming, reordering or adding members here makes every existing row fail verification.
    /// </summary>
    private static string Seal(VatRecordRow row)
        => Hash(Bytes(new
        {
            row.Id,
            row.CompanyId,
            row.Sequence,
            row.Kind,
            row.SubjectId,
            row.Version,
            row.TaxRevisionId,
            row.PreviousHash,
            row.PayableCents,
            row.TimestampUtc,
            row.Actor,
            Payload = Convert.ToBase64String(row.Payload)
        }));

    /// <summary>
    /// Runs in a deferred, read-only transaction and returns the workspace only if the whole
    /// history passes verification.
    /// </summary>
    public Task<VatWorkspace> LoadAsync(Guid company, CancellationToken ct)
        => Transaction(false, db => ReadAsync(db, company, ct), ct);

    public async Task SaveSettingsAsync(Guid company, int year, int expectedVersion,
        VatFrequency frequency, int policyVersion, string note, CancellationToken ct)
        => await Transaction(true, async db =>
        {
            // The workspace is re-read inside the write transaction so the checks below see
            // exactly the state the append will extend.
            var s = await ReadAsync(db, company, ct);
            VatCalculator.Text(note, 1000);
            VatCalculator.Period(year, frequency, 1);
            var current = s.Settings.LastOrDefault(x => x.Year == year);
            // expectedVersion must equal the latest settings version for this year, or 0 when none
            // exists, and the policy must be the newest revision and approved. E.g. with versions
            // 1 and 2 saved, only expectedVersion 2 passes and the new row gets version 3.
            if ((current?.Version ?? 0) != expectedVersion ||
                s.Policy is not { Approved: true } || s.Policy.Version != policyVersion)
                throw new DomainValidationException("Aktuelle freigegebene Steuergrundlagen und unveränderten Einstellungsstand verwenden.");
            // Once any report exists for the year the frequency is fixed; if the year has reports
            // but no settings, current is null and every frequency is rejected.
            if (s.Reports.Any(x => x.Year == year) && current?.Frequency != frequency)
                throw new DomainValidationException(
                    $"Nach dem ersten gespeicherten Stand ist der Turnus für {year} fest.");
            var result = new VatSettings(Guid.NewGuid(), expectedVersion + 1, year, frequency, policyVersion, note.Trim());
            // Kind 1 rows carry zero payable and no amount rows, as ReadAsync requires.
            await Append(db, company, 1, SettingsSubject(company, year), result.Version, policyVersion, result.Id,
                Bytes(result), 0, [], ct);
            return true;
        }, ct);

    /// <summary>
    /// This overload always uses 2026 as the year.
    /// </summary>
    public Task SaveReviewAsync(Guid company, Guid journal, int expectedVersion, int policyVersion,
        bool excluded, string note, IReadOnlyList<VatAssignment> rows, CancellationToken ct)
        => SaveReviewAsync(company, 2026, journal, expectedVersion, policyVersion, excluded, note, rows, ct);

    /// <summary>
    /// The internal SaveReviewIntoAsync takes an existing context, so it can also run inside a
    /// transaction the caller already holds.
    /// </summary>
    public async Task SaveReviewAsync(Guid company, int year, Guid journal, int expectedVersion,
        int policyVersion, bool excluded, string note, IReadOnlyList<VatAssignment> rows, CancellationToken ct)
        => await Transaction(true, async db =>
        {
            await SaveReviewIntoAsync(db, company, year, journal, expectedVersion, policyVersion, excluded, note, rows, ct);
            return true;
        }, ct);

    internal async Task<VatReview> SaveReviewIntoAsync(LedgerDbContext db, Guid company, int year, Guid journal,
        int expectedVersion, int policyVersion, bool excluded, string note,
        IReadOnlyList<VatAssignment> rows, CancellationToken ct)
    {
        var s = await ReadAsync(db, company, ct);
        // Only journals in this company's workspace qualify, so an id from another company is
        // rejected.
        var j = s.Journals.SingleOrDefault(x => x.Id == journal) ??
            throw new DomainValidationException("Journalbuchung desselben Mandanten auswählen.");
        var history = s.ReviewHistory.Where(x => x.JournalId == journal).ToArray();
        // expectedVersion is compared with the journal's latest review for this year, while the
        // policy only has to be the newest revision, approved or not.
        if ((history.LastOrDefault(x => x.Year == year)?.Version ?? 0) != expectedVersion ||
            s.Policy?.Version != policyVersion) throw new DomainValidationException("Prüf-/Steuerstand wurde geändert. Neu laden.");
        // The version continues the journal's count across all years. E.g. reviews at versions 1
        // and 2 for one year and 3 for another give version 4 here, while expectedVersion for the
        // first year is still 2. A year of 2026 is stored as a null TaxYear.
        var review = new VatReview(Guid.NewGuid(), journal, (history.LastOrDefault()?.Version ?? 0) + 1,
            policyVersion, excluded, note.Trim(), [.. rows]) { TaxYear = year == 2026 ? null : year };
        VatCalculator.ValidateReview(company, j, review, s.Policy!, s.Journals, s.Payments);
        // Runs after business validation and before anything is written.
        CheckSharedSourceCapacity(j, history, review);
        // Kind 2 rows use the journal id as subject, which Append also stores as JournalId on each
        // amount row.
        await Append(db, company, 2, journal, review.Version, policyVersion, review.Id, Bytes(review), 0,
            review.Assignments, ct);
        return review;
    }
    /// <summary>
    /// Stops assignments from several tax years together claiming more than a source line holds.
    /// The current review replaces earlier versions of its own year; for each other year only its
    /// latest review counts.
    /// </summary>
    private static void CheckSharedSourceCapacity(VatJournal source,
        IEnumerable<VatReview> history, VatReview current)
    {
        var other = history.Where(x => x.Year != current.Year)
            .GroupBy(x => x.Year).Select(x => x.Last())
            .SelectMany(x => x.Assignments);
        // Groups per source line, with informational fields budgeted separately per code and all
        // other fields sharing one budget per line.
        var selected = current.Assignments.Concat(other).GroupBy(
            x => (x.SourcePosition, VatForm.ForYear(x.TaxDate.Year).Field(x.Code).Information ? x.Code : ""));
        // Each group's summed absolute amounts may not exceed the line's debit plus credit. E.g. a
        // debit of 100 with 60 assigned here and 50 in another year's latest review, both to
        // non-informational fields, totals 110 and is rejected.
        if (selected.Any(x => x.Sum(a => Math.Abs(a.Amount)) >
            source.Lines.Where(l => l.Position == x.Key.SourcePosition).Sum(l => l.Debit + l.Credit)))
            throw new DomainValidationException(
                "Quellzeile wurde durch UStVA-Zuordnungen mehrerer Jahre überbelegt. Die Teilbeträge prüfen.");
    }

    public Task<Guid> SaveReportAsync(Guid company, VatPreview preview, string note,
        bool warningsConfirmed, CancellationToken ct)
        => Transaction(true, async db =>
        {
            VatCalculator.Text(note, 1000);
            var s = await ReadAsync(db, company, ct);
            // Input and result are recomputed from the freshly read workspace, not taken from the
            // preview.
            var input = s.Input(preview.Result.Year);
            var result = VatCalculator.Calculate(input, preview.Result.PeriodCode, preview.Result.IsAmendment);
            var prior = s.Reports.LastOrDefault(x => x.Year == result.Year &&
                x.Frequency == result.Frequency && x.PeriodCode == result.PeriodCode);
            // A different fingerprint, a newer report for the same period, or a different
            // serialized input or result all force a new preview.
            if (preview.Fingerprint != s.Fingerprint || preview.PreviousReportId != prior?.Id ||
                !Equal(preview.Input, input) || !Equal(preview.Result, result))
                throw new DomainValidationException("Vorschau oder Quellenstand wurde geändert. Vorbereitung neu berechnen.");
            if (result.Warnings.Count > 0 && !warningsConfirmed)
                throw new DomainValidationException("Abweichungen zuerst ausdrücklich fachlich prüfen und bestätigen.");
            var id = Guid.NewGuid();
            var p = new VatReportPayload(input, result, note.Trim(), warningsConfirmed);
            var subject = PeriodSubject(result.Year, result.Frequency, result.PeriodCode);
            // Reports are versioned per year, frequency and period; payable is also stored in
            // cents so ReadAsync can cross-check it.
            await Append(db, company, 3, subject, (prior?.Version ?? 0) + 1, input.Policy.Version, id, Bytes(p),
                MoneyCents.FromDecimal(result.Payable), [], ct);
            return id;
        }, ct);

    public Task<VatSavedReport> ReadReportAsync(Guid company, Guid report, CancellationToken ct)
        => Transaction(false, async db =>
        {
            // ReadAsync verifies the whole chain first, so only a report that passed those checks
            // is returned, with its decoded payload and stored seal.
            var s = await ReadAsync(db, company, ct);
            var info = s.Reports.SingleOrDefault(x => x.Id == report) ??
                throw new DomainValidationException("Gespeicherten Stand desselben Mandanten auswählen.");
            var row = await db.VatRecords.AsNoTracking().SingleAsync(
                x => x.Id == report && x.CompanyId == company && x.Kind == 3, ct);
            return new VatSavedReport(info, Decode<VatReportPayload>(row), row.Sha256);
        }, ct);

    /// <summary>
    /// For 2026 the subject is the company id itself; every other year flips the top bit of the
    /// id's last byte, a change that does not depend on which year it is.
    /// </summary>
    private static Guid SettingsSubject(Guid company, int year)
    {
        if (year == 2026) return company;
        var bytes = company.ToByteArray();
        bytes[^1] ^= 0x80;
        return new(bytes);
    }

    /// <summary>
    /// Packs period into bytes 0–3, frequency into 4–5 and year into 6–7 in the platform's byte
    /// order; the last eight bytes stay zero.
    /// </summary>
    private static Guid PeriodSubject(int year, VatFrequency frequency, int period)
    {
        var bytes = new byte[16];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), period);
        BitConverter.TryWriteBytes(bytes.AsSpan(4, 2), (short)frequency);
        BitConverter.TryWriteBytes(bytes.AsSpan(6, 2), (short)year);
        return new(bytes);
    }

    /// <summary>
    /// Must run inside a write transaction from Transaction so the state row, record, amounts and
    /// counter commit or roll back together.
    /// </summary>
    private async Task Append(LedgerDbContext db, Guid company, int kind, Guid subject, int version,
        int policy, Guid id, byte[] payload, long payable, IReadOnlyList<VatAssignment> assignments,
        CancellationToken ct)
    {
        // Payloads above 52428800 bytes are rejected before anything is written.
        if (payload.Length > 52428800)
            throw new DomainValidationException("Prüfartefakt überschreitet 50 MiB.");
        var state = await db.VatStates.SingleOrDefaultAsync(x => x.CompanyId == company, ct);
        // The first append for a company creates its state row with a zero count.
        if (state is null)
        {
            state = new() { CompanyId = company };
            db.VatStates.Add(state);
            await db.SaveChangesAsync(ct);
        }
        // The newest row by sequence supplies PreviousHash; the first row of a chain links to an
        // empty string.
        var last = await db.VatRecords.AsNoTracking().Where(x => x.CompanyId == company)
            .OrderByDescending(x => x.Sequence).FirstOrDefaultAsync(ct);
        // SingleAsync throws if the company has no tax revision with the checked policy version.
        var taxRevision = await db.TaxRevisions.SingleAsync(x => x.CompanyId == company && x.Version == policy, ct);
        var row = new VatRecordRow
        {
            Id = id,
            CompanyId = company,
            Sequence = state.Count + 1,
            Kind = kind,
            SubjectId = subject,
            Version = version,
            TaxRevisionId = taxRevision.Id,
            Payload = payload,
            PreviousHash = last?.Sha256 ?? "",
            PayableCents = payable,
            TimestampUtc = DateTime.UtcNow,
            Actor = actor
        };
        // Computed after every other field is set, since the seal covers them all.
        row.Sha256 = Seal(row);
        db.VatRecords.Add(row);
        await db.SaveChangesAsync(ct);
        // Position keeps assignment order as 0..n-1, which ReadAsync checks index by index against
        // the payload.
        for (var i = 0; i < assignments.Count; i++)
        {
            var a = assignments[i];
            db.VatAmounts.Add(new()
            {
                RecordId = id,
                CompanyId = company,
                Position = i,
                JournalId = subject,
                SourcePosition = a.SourcePosition,
                Code = a.Code,
                TaxDate = a.TaxDate,
                AmountCents = MoneyCents.FromDecimal(a.Amount),
                PaymentJournalId = a.PaymentJournalId
            });
        }
        await db.SaveChangesAsync(ct);
        // The counter is raised only after record and amounts are saved; ReadAsync requires it to
        // equal the stored row count.
        state.Count++;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Rebuilds a company's workspace from ledger, invoice and VAT tables, verifying the whole VAT
    /// history on the way and throwing InvalidDataException rather than returning partial data.
    /// </summary>
    internal static async Task<VatWorkspace> ReadAsync(LedgerDbContext db, Guid company, CancellationToken ct)
    {
        var mandant = await db.Companies.Where(x => x.Id == company).Select(x => x.Name).SingleOrDefaultAsync(ct) ??
            throw new DomainValidationException("Mandant fehlt.");
        var inv = await SqliteInvoiceStore.ReadAsync(db, company, ct);
        // For each document and journal pair only the last event by sequence counts, and the
        // document is linked only when that event is Assigned.
        var links = (await db.DocumentEvents.AsNoTracking()
            .Where(x => x.CompanyId == company && x.JournalEntryId != null).OrderBy(x => x.Sequence).ToArrayAsync(ct))
            .GroupBy(x => new { x.DocumentId, x.JournalEntryId }).Select(x => x.Last())
            .Where(x => x.EventType == "Assigned").ToArray();
        // Lines are numbered by their index in the journal entry; this number is the
        // SourcePosition that assignments refer to.
        var journals = inv.Journal.Select(x => new VatJournal(x.Journal.Id, company, x.Journal.Date,
            x.DocumentNumber, x.Description, x.Journal.ReversesId, x.Journal.Reversed,
            [.. x.Journal.Lines.Select((l, n) =>
            {
                var a = inv.Accounts.Single(a => a.Id == l.AccountId);
                return new VatLine(n, a.Id, a.Number, a.Name, l.Debit, l.Credit);
            })],
            [.. inv.Documents.Where(d => links.Any(l => l.DocumentId == d.Id && l.JournalEntryId == x.Journal.Id))
                .Select(d => new VatDocument(d.Id, d.FileName, d.Sha256))])).ToArray();
        // Takes Payment events from InvoiceRules.Active with DateOnly.MaxValue; the Guid cast
        // throws if such an event has no journal entry.
        var payments = RenmeVik.Domain.Invoices.InvoiceRules.Active(inv.Events, DateOnly.MaxValue).Where(x =>
            x.Action is RenmeVik.Domain.Invoices.InvoiceAction.Payment)
            .Select(x => new VatPaymentProof(x.Id, inv.Invoices.Single(i => i.Id == x.InvoiceId).JournalEntryId,
                (Guid)x.JournalEntryId!, x.Amount)).OrderBy(x => x.EventId).ToArray();
        var revisions = await db.TaxRevisions.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Version).ToArrayAsync(ct);
        var rows = await db.VatRecords.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Sequence).ToArrayAsync(ct);
        // Ordered by Position so that, once filtered per record, amount rows line up with that
        // record's assignments.
        var amountRows = await db.VatAmounts.AsNoTracking().Where(x => x.CompanyId == company).OrderBy(x => x.Position).ToArrayAsync(ct);
        var count = await db.VatStates.Where(x => x.CompanyId == company).Select(x => (int?)x.Count).SingleOrDefaultAsync(ct);
        // A row added or removed outside Append, or records without a state row, make the counter
        // disagree and the history unreadable.
        if ((count ?? 0) != rows.Length) throw new InvalidDataException("UStVA-Historie unvollständig.");
        var settings = new List<VatSettings>(); var reviews = new List<VatReview>(); var reports = new List<VatReportInfo>();
        var hash = "";
        foreach (var row in rows)
        {
            // Each row must be next in an unbroken sequence starting at 1, point at the hash of
            // the row before it and reproduce its own seal.
            if (row.Sequence != settings.Count + reviews.Count + reports.Count + 1 || row.PreviousHash != hash ||
                row.Sha256 != Seal(row)) throw new InvalidDataException("UStVA-Prüfkette beschädigt.");
            hash = row.Sha256;
            // Each record is checked against the policy of the revision it was written with, not
            // the latest one.
            var policy = Policy(revisions.Single(x => x.Id == row.TaxRevisionId));
            var recordAmounts = amountRows.Where(x => x.RecordId == row.Id).ToArray();
            if (row.Kind == 1)
            {
                var s = Decode<VatSettings>(row);
                VatCalculator.Text(s.ReviewNote, 1000); VatCalculator.Period(s.Year, s.Frequency, 1);
                var prior = settings.LastOrDefault(x => x.Year == s.Year);
                // Settings must continue their year's version count, match row id and version,
                // reference an approved policy, use the expected subject, carry no payable or
                // amounts, and keep the frequency of a year that already has reports.
                if (s.Id != row.Id || s.Version != (prior?.Version ?? 0) + 1 || s.Version != row.Version ||
                    s.PolicyVersion != policy.Version || !policy.Approved ||
                    row.SubjectId != SettingsSubject(rows[0].CompanyId, s.Year) || row.PayableCents != 0 ||
                    recordAmounts.Length != 0 || (reports.Any(x => x.Year == s.Year) && prior?.Frequency != s.Frequency))
                    throw new InvalidDataException("UStVA-Einstellungshistorie beschädigt.");
                settings.Add(s);
            }
            else if (row.Kind == 2)
            {
                var r = Decode<VatReview>(row);
                VatCalculator.Text(r.Note, 1000);
                // A review must follow its journal's previous version, be excluded exactly when it
                // has no assignments, and have one amount row per assignment.
                if (r.Id != row.Id || r.JournalId != row.SubjectId ||
                    r.Version != (reviews.LastOrDefault(x => x.JournalId == r.JournalId)?.Version ?? 0) + 1 ||
                    r.Version != row.Version || r.PolicyVersion != policy.Version ||
                    row.PayableCents != 0 || r.Excluded != (r.Assignments.Count == 0) ||
                    recordAmounts.Length != r.Assignments.Count) throw new InvalidDataException("UStVA-Prüfhistorie beschädigt.");
                var journal = journals.Single(x => x.Id == r.JournalId);
                var form = VatForm.ForYear(r.Year);
                for (var i = 0; i < recordAmounts.Length; i++)
                {
                    var a = r.Assignments[i]; var amountRow = recordAmounts[i];
                    form.Field(a.Code); VatCalculator.Money(a.Amount); VatCalculator.Text(a.Evidence, 1000);
                    // Each amount row must mirror its assignment, the tax date must fall in the
                    // review's year, and the source position must exist on the journal.
                    if (amountRow.Position != i || amountRow.JournalId != r.JournalId || amountRow.SourcePosition != a.SourcePosition ||
                        amountRow.Code != a.Code || amountRow.TaxDate != a.TaxDate || a.TaxDate.Year != r.Year ||
                        MoneyCents.ToDecimal(amountRow.AmountCents) != a.Amount || amountRow.PaymentJournalId != a.PaymentJournalId ||
                        !journal.Lines.Any(x => x.Position == a.SourcePosition))
                        throw new InvalidDataException("UStVA-Centzuordnungen beschädigt.");
                }
                // Capacity is replayed against only the reviews accepted so far for this journal,
                // as at save time.
                CheckSharedSourceCapacity(journal, reviews.Where(x => x.JournalId == r.JournalId), r);
                reviews.Add(r);
            }
            else if (row.Kind == 3)
            {
                var p = Decode<VatReportPayload>(row);
                // The stored result must be reproducible from the stored input.
                var result = VatCalculator.Calculate(p.Input, p.Result.PeriodCode, p.Result.IsAmendment);
                VatCalculator.Text(p.Note, 1000);
                var previous = reports.LastOrDefault(x => x.Year == result.Year &&
                    x.Frequency == result.Frequency && x.PeriodCode == result.PeriodCode);
                // A report must sit in its period's version sequence, use the policy of its own
                // row, match its payable in cents, have confirmed any warnings, and draw on
                // settings and reviews found in the verified history.
                if (row.SubjectId != PeriodSubject(result.Year, result.Frequency, result.PeriodCode) ||
                    row.Version != (previous?.Version ?? 0) + 1 ||
                    p.Input.CompanyId != company || !Equal(p.Input.Policy, policy) || !Equal(result, p.Result) ||
                    MoneyCents.ToDecimal(row.PayableCents) != result.Payable || recordAmounts.Length != 0 ||
                    (result.Warnings.Count > 0 && !p.WarningsConfirmed) ||
                    !settings.Any(x => Equal(x, p.Input.Settings)) ||
                    p.Input.Reviews.Any(r => reviews.All(x => !Equal(x, r))))
                    throw new InvalidDataException("Gespeicherter UStVA-Stand widerspricht seinen Quellen.");
                // Snapshot journals are compared with the current ledger and linked document
                // hashes; Single throws if a snapshot journal no longer exists.
                if (p.Input.Journals.Any(j =>
                    {
                        var actual = journals.Single(x => x.Id == j.Id);
                        return j.CompanyId != company || j.BookingDate != actual.BookingDate ||
                            j.ReversesId != actual.ReversesId || j.Lines.Count != actual.Lines.Count ||
                            j.Lines.Any(l => actual.Lines.All(a => a.Position != l.Position || a.AccountId != l.AccountId ||
                                a.Debit != l.Debit || a.Credit != l.Credit)) ||
                            j.Documents.Any(d => inv.Documents.All(x => x.Id != d.Id || x.Sha256 != d.Sha256));
                    }))
                    throw new InvalidDataException("UStVA-Journalnachweis beschädigt.");
                // Each payment proof must still match a Payment event by id, payment journal, amount
                // and invoice journal.
                if (p.Input.Payments.Any(x => inv.Events.All(e =>
                        e.Id != x.EventId || e.Action != RenmeVik.Domain.Invoices.InvoiceAction.Payment ||
                        e.JournalEntryId != x.PaymentJournalId || e.Amount != x.Amount ||
                        inv.Invoices.All(i => i.Id != e.InvoiceId || i.JournalEntryId != x.InvoiceJournalId))))
                    throw new InvalidDataException("UStVA-Zahlungsnachweis beschädigt.");
                // previous is null for a period's first report.
                reports.Add(new(row.Id, row.Version, previous?.Id, result.Frequency, result.PeriodCode,
                    result.IsAmendment, result.Payable, row.TimestampUtc, row.Actor, p.Note)
                { Year = result.Year });
            }
            else throw new InvalidDataException("Unbekannter UStVA-Ereignistyp.");
        }
        var latestRevision = revisions.LastOrDefault();
        // Exposes the newest revision whether approved or not, or null when the company has none.
        var workspace = new VatWorkspace(company, mandant, journals, latestRevision == null ? null : Policy(latestRevision),
            settings, reviews, payments, reports, "");
        // The fingerprint covers everything a report draws on except saved reports, which
        // SaveReportAsync checks through PreviousReportId instead.
        return workspace with { Fingerprint = Hash(Bytes(new { company, mandant, journals, Policy = workspace.Policy, settings, reviews, payments })) };
    }

    /// <summary>
    /// Reads get a deferred SQLite transaction and writes an immediate one, so a writer holds the
    /// write lock from its start; an uncommitted transaction is rolled back on disposal.
    /// </summary>
    private async Task<T> Transaction<T>(bool write, Func<LedgerDbContext, Task<T>> action, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        await using var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(!write);
        // Attaches EF Core to the same transaction so its SaveChanges calls run inside it.
        await using var contextTransaction = await db.Database.UseTransactionAsync(transaction, ct);
        try
        {
            var result = await action(db);
            await transaction.CommitAsync(ct);
            return result;
        }
        catch (DbUpdateException e) when (e.InnerException is SqliteException { SqliteErrorCode: 19 })
        {
            // SQLite result code 19 is a constraint violation, surfaced as a validation error
            // asking the user to reload.
            throw new DomainValidationException(
                "UStVA-Stand widerspricht einer Schutzregel oder wurde parallel geändert. Neu laden und prüfen.");
        }
    }
}
