/*
 * Keeps each company's OCR booking drafts in SQLite tables, reached through the EF Core context's
 * raw connection, with optional split lines in a child table keyed by position. SaveAsync either
 * inserts a new draft or, given the version the caller last read, updates it under optimistic
 * concurrency. It replaces the lines inside one transaction and returns a fresh version Guid.
 * LoadAsync rebuilds drafts and their lines from one joined query, while RemoveAsync and
 * ConsumeAsync delete a draft only while its version still matches. Every public method first
 * checks that the database reports itself encrypted.
 */
using System.Data.Common;
using RenmeVik.Application.Bookings;
using RenmeVik.Domain;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Documents;

/// <summary>
/// Stores transient OCR review entries in the encrypted local ledger. Each
/// company's suggestion stack is capped and every value is length-checked
/// before it is written.
/// </summary>
public sealed class SqliteOcrBookingDraftStore(LocalLedgerDatabase database) {
    private readonly LocalLedgerDatabase database = database;

    /// <summary>
    /// Returns drafts in insertion order (rowid), each with its document's file name and current
    /// version; the inner join drops drafts whose document row no longer exists for the same
    /// company.
    /// </summary>
    public async Task<IReadOnlyList<StoredOcrBookingDraft>> LoadAsync(Guid companyId,
        CancellationToken ct = default) {
        RequireEncrypted();
        await using LedgerDbContext db = await database.CreateDbContextAsync(ct);
        // The command is built on the context's raw connection, so the connection must be opened
        // explicitly before the reader executes.
        await db.Database.OpenConnectionAsync(ct);
        await using var command = db.Database.GetDbConnection().CreateCommand();
        command.CommandText = """
            SELECT draft.DocumentId, original.FileName, draft.Version, draft.BookingDate, draft.DocumentNumber,
                   draft.Description, draft.Amount, draft.DebitAccountId, draft.CreditAccountId,
                   line.Position, line.AccountId, line.Debit, line.Credit
            FROM OcrBookingDrafts draft
            JOIN Documents original ON original.Id = draft.DocumentId AND original.CompanyId = draft.CompanyId
            LEFT JOIN OcrBookingDraftLines line ON line.CompanyId = draft.CompanyId AND line.DocumentId = draft.DocumentId
            WHERE draft.CompanyId = $company
            ORDER BY draft.rowid, line.Position
            """;
        var companyParam = command.CreateParameter();
        companyParam.ParameterName = "$company";
        companyParam.Value = companyId;
        command.Parameters.Add(companyParam);

        List<StoredOcrBookingDraft> drafts = [];
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        List<OcrBookingDraftLine>? lines = null;
        while (await reader.ReadAsync(ct)) {
            Guid draftId = reader.GetGuid(0);
            // ORDER BY rowid keeps one draft's rows together, so a new DocumentId starts a new
            // draft; the previous draft is checked first, because a split draft needs at least two
            // lines.
            if (drafts.Count == 0 || drafts[^1].DocumentId != draftId) {
                if (lines is not null && lines.Count < 2)
                    throw new InvalidDataException("Die Zeilen eines OCR-Entwurfs sind unvollständig.");
                // The LEFT JOIN yields a null Position for a draft without lines, leaving
                // SplitLines null; otherwise the same list is handed to the draft and filled by
                // this and later rows.
                lines = reader.IsDBNull(9) ? null : [];
                var fields = new OcrBookingDraft(
                    Text(reader, 3), Text(reader, 4), Text(reader, 5), Text(reader, 6),
                    Id(reader, 7), Id(reader, 8), lines);
                drafts.Add(new StoredOcrBookingDraft(draftId, reader.GetString(1), reader.GetGuid(2), fields));
            }
            if (lines is not null) {
                // Positions must run 0, 1, 2 without gaps; stored positions 0 and 2 fail on the
                // second row, since 2 differs from the count of 1.
                if (reader.GetInt32(9) != lines.Count)
                    throw new InvalidDataException("Die Reihenfolge der OCR-Entwurfszeilen ist ungültig.");
                lines.Add(new OcrBookingDraftLine(Id(reader, 10), Text(reader, 11), Text(reader, 12)));
            }
        }
        // The last draft has no following row to trigger the check above, so it is checked here.
        if (lines is not null && lines.Count < 2)
            throw new InvalidDataException("Die Zeilen eines OCR-Entwurfs sind unvollständig.");
        return drafts;
    }

    /// <summary>
    /// A null expectedVersion creates a draft; a non-null one updates the draft saved with that
    /// version.
    /// </summary>
    public async Task<Guid> SaveAsync(Guid companyId, Guid documentId, OcrBookingDraft fields,
        Guid? expectedVersion = null, CancellationToken ct = default) {
        RequireEncrypted();
        // An explicit expectedVersion of Guid.Empty is rejected, and so are empty account ids.
        // Strings may be null, but they must stay within their limits and contain no NUL
        // character, so a 25-character Amount fails. Split lines must be absent or number from 2
        // to the maximum.
        if (companyId == Guid.Empty || documentId == Guid.Empty ||
            expectedVersion == Guid.Empty || fields.DebitId == Guid.Empty ||
            fields.CreditId == Guid.Empty ||
            TooLong(fields.Date, 10) || TooLong(fields.Number, 100) ||
            TooLong(fields.Description, 500) || TooLong(fields.Amount, 24) ||
            fields.SplitLines is { Count: < 2 or > OcrBookingDraft.MaximumSplitLines } ||
            fields.SplitLines?.Any(line => line.AccountId == Guid.Empty ||
                TooLong(line.Debit, 24) || TooLong(line.Credit, 24)) == true)
            throw new DomainValidationException("Der OCR-Buchungsentwurf enthält ungültige Angaben.");
        // Each save stamps a new version, so any caller still holding the old one fails its next
        // update or removal.
        Guid version = Guid.NewGuid();
        await using LedgerDbContext db = await database.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        if (expectedVersion is { } current) {
            int changed = await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                UPDATE OcrBookingDrafts
                SET Version = {version}, BookingDate = {fields.Date}, DocumentNumber = {fields.Number},
                    Description = {fields.Description}, Amount = {fields.Amount}, DebitAccountId = {fields.DebitId},
                    CreditAccountId = {fields.CreditId}
                WHERE CompanyId = {companyId} AND DocumentId = {documentId} AND Version = {current}
                """, ct);
            // Zero rows means the draft was saved, removed or consumed since it was read; throwing
            // before commit discards the transaction.
            if (changed != 1)
                throw new DomainValidationException(
                    "Der gespeicherte OCR-Entwurf wurde inzwischen geändert. Bitte die Datei erneut öffnen.");
            // Old lines are dropped before the current ones are written below, so a save without
            // split lines leaves none behind.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM OcrBookingDraftLines WHERE CompanyId = {companyId} AND DocumentId = {documentId}",
                ct);
        } else {
            // The insert is skipped when the company already has 25 drafts or this document
            // already has one, and both cases report zero rows.
            int inserted = await db.Database.ExecuteSqlInterpolatedAsync(
                $"""
                INSERT INTO OcrBookingDrafts (CompanyId, DocumentId, Version, BookingDate, DocumentNumber,
                                              Description, Amount, DebitAccountId, CreditAccountId)
                SELECT {companyId}, {documentId}, {version}, {fields.Date}, {fields.Number}, {fields.Description},
                       {fields.Amount}, {fields.DebitId}, {fields.CreditId}
                WHERE (SELECT count(*) FROM OcrBookingDrafts WHERE CompanyId = {companyId}) < {25}
                ON CONFLICT(CompanyId, DocumentId) DO NOTHING
                """, ct);
            if (inserted != 1)
                throw new DomainValidationException(
                    "Zu diesem Beleg ist bereits ein Entwurf gespeichert oder der OCR-Stapel ist voll.");
        }
        // Each line's list index becomes its Position, starting at 0, which is the sequence
        // LoadAsync checks.
        if (fields.SplitLines is { } splitLines)
            for (int index = 0; index < splitLines.Count; index++) {
                var line = splitLines[index];
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"""
                    INSERT INTO OcrBookingDraftLines(CompanyId, DocumentId, Position, AccountId, Debit, Credit)
                    VALUES ({companyId}, {documentId}, {index}, {line.AccountId}, {line.Debit}, {line.Credit})
                    """, ct);
            }
        // Nothing is kept until this commit, so an exception on any line insert also undoes the
        // draft row.
        await transaction.CommitAsync(ct);
        return version;
    }

    public async Task RemoveAsync(Guid companyId, Guid documentId, Guid version,
        CancellationToken ct = default) {
        RequireEncrypted();
        await using LedgerDbContext db = await database.CreateDbContextAsync(ct);
        await ConsumeAsync(db, companyId, documentId, version, ct);
    }

    /// <summary>
    /// Runs on the caller's context, so the delete joins any transaction that context has open; it
    /// performs no encryption check of its own.
    /// </summary>
    internal static async Task ConsumeAsync(LedgerDbContext db, Guid companyId,
        Guid documentId, Guid version, CancellationToken ct) {
        int deleted = await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            DELETE FROM OcrBookingDrafts
            WHERE CompanyId = {companyId} AND DocumentId = {documentId} AND Version = {version}
            """, ct);
        // A mismatched version or an already deleted draft affects no row.
        if (deleted != 1)
            throw new DomainValidationException(
                "Der gespeicherte OCR-Entwurf wurde inzwischen geändert oder erledigt.");
    }

    private void RequireEncrypted() {
        if (!database.IsEncrypted) throw new DomainValidationException(
            "OCR-Entwürfe werden in einer verschlüsselten Buchhaltungsdatei gespeichert.");
    }
    private static string? Text(DbDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
    private static Guid? Id(DbDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetGuid(index);
    /// <summary>
    /// Null passes; any value longer than the limit or holding a NUL character counts as too long.
    /// </summary>
    private static bool TooLong(string? value, int limit) => value is not null && (value.Length > limit || value.Contains('\0'));
}
