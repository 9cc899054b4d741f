/*
 * Imports and matches bank statements. A file is read, parsed and validated, then checked against
 * the stored entries to build a preview, and ImportAsync hands that preview to the store. Matching
 * and undo pass both revisions on to the store. Every public method first rejects empty ids
 * through Require. The mapped CSV path has the parser wrap the raw bytes first and renames the
 * file with an .ldbank extension before parsing.
 */
using System.Linq;
using System.Security.Cryptography;
using RenmeVik.Domain;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Business;

namespace RenmeVik.Application.Banking;

public sealed record BankMatchCommand(
    Guid EntryId,
    Guid JournalId,
    decimal Amount,
    Guid? InvoiceId,
    Guid? ExistingPaymentId,
    string Note);

public interface IBankParser
{
    BankStatement Parse(string fileName, byte[] bytes);

    /// <summary>
    /// This default throws NotSupportedException, so a parser that does not override it cannot
    /// serve PreviewMappedAsync.
    /// </summary>
    byte[] WrapCsv(string name, CsvProfile profile, byte[] bytes)
        => throw new NotSupportedException();
}

public sealed class BankService
{
    private IBankStore store;
    private IBankParser parser;
    private IBankFiles files;

    public BankService(
        IBankStore store,
        IBankParser parser,
        IBankFiles files)
    {
        this.store = store;
        this.parser = parser;
        this.files = files;
    }

    public Task<BankCatalog> LoadAsync(
        Guid company,
        CancellationToken ct = default)
    {
        Require(company);
        return store.LoadAsync(company, ct);
    }

    public async Task<BankPreview> PreviewAsync(
        Guid company,
        Guid account,
        string path,
        CancellationToken ct = default)
    {
        Require(company, account);
        var bytes = await files.ReadAsync(path, ct);
        // Only the file name, without its directory, is passed to the parser.
        var statement = parser.Parse(Path.GetFileName(path), bytes);
        statement.Validate();
        var catalog = await store.LoadAsync(company, ct);
        var duplicates = new List<string>();
        foreach (var movement in statement.Movements)
        {
            // An entry counts as the same movement when both the external account and the
            // reference match. SingleOrDefault throws if the catalog already holds more than one
            // such entry.
            var existing = catalog.Entries.SingleOrDefault(x =>
                x.ExternalAccount == statement.ExternalAccount
                && x.Movement.Reference == movement.Reference);
            // A matching reference with different content blocks the whole file. Identical content
            // is only listed as a duplicate, so reading a statement that was already imported
            // still yields a preview.
            if (existing is not null && existing.Movement != movement)
            {
                throw new DomainValidationException(
                    "Bankreferenz schon mit abweichendem Inhalt gespeichert. Datei vollständig gesperrt.");
            }
            if (existing is not null) duplicates.Add(movement.Reference);
        }
        // The preview keeps the catalog revision it was checked against and an uppercase hex
        // SHA-256 of the exact bytes that were parsed.
        return new BankPreview(
            company, account, catalog.Revision,
            Path.GetFileName(path), bytes,
            Convert.ToHexString(SHA256.HashData(bytes)),
            statement, duplicates);
    }

    public async Task<BankPreview> PreviewMappedAsync(
        Guid company,
        Guid account,
        string path,
        CsvProfile profile,
        CancellationToken ct = default)
    {
        Require(company, account);
        var raw = await files.ReadAsync(path, ct);
        // The parser converts the raw CSV using the profile. The wrapped result, not the raw file,
        // is what gets parsed, hashed and stored in the preview.
        var bytes = parser.WrapCsv(
            Path.GetFileName(path), profile, raw);
        // For example, bank/march.csv becomes march.ldbank, the name that is passed to Parse and
        // kept in the preview.
        var fileName = Path.GetFileNameWithoutExtension(path)
            + ".ldbank";
        var statement = parser.Parse(fileName, bytes);
        statement.Validate();
        var catalog = await store.LoadAsync(company, ct);
        var duplicates = new List<string>();
        foreach (var movement in statement.Movements)
        {
            var existing = catalog.Entries.SingleOrDefault(x =>
                x.ExternalAccount == statement.ExternalAccount
                && x.Movement.Reference == movement.Reference);
            // This path uses a shorter message than PreviewAsync, but it applies the same rule.
            if (existing is not null && existing.Movement != movement)
                throw new DomainValidationException(
                    "Bankreferenz ist schon mit anderem Inhalt gespeichert.");
            if (existing is not null) duplicates.Add(movement.Reference);
        }
        return new BankPreview(
            company, account, catalog.Revision, fileName, bytes,
            Convert.ToHexString(SHA256.HashData(bytes)),
            statement, duplicates);
    }

    public Task<Guid> ImportAsync(
        BankPreview preview,
        CancellationToken ct = default)
    {
        // Only the ids are checked here. The duplicates list and revision in the preview go to the
        // store unchanged.
        Require(preview.CompanyId, preview.AccountId);
        return store.ImportAsync(preview, ct);
    }

    public Task MatchAsync(
        Guid company,
        long revision,
        long invoiceRevision,
        BankMatchCommand command,
        CancellationToken ct = default)
    {
        // InvoiceId and ExistingPaymentId may be null and are not checked here.
        Require(company, command.EntryId, command.JournalId);
        // BankRules.Money checks the amount before anything reaches the store.
        BankRules.Money(command.Amount);
        return store.MatchAsync(
            company, revision, invoiceRevision, command, ct);
    }

    public Task UndoAsync(
        Guid company,
        long revision,
        long invoiceRevision,
        Guid match,
        DateOnly date,
        string note,
        CancellationToken ct = default)
    {
        Require(company, match);
        return store.UndoAsync(
            company, revision, invoiceRevision, match, date, note, ct);
    }

    /// <summary>
    /// Any empty Guid triggers the same message, so the caller cannot tell which id was missing. A
    /// call with no arguments checks nothing.
    /// </summary>
    private static void Require(
        params Guid[] ids)
    {
        if (ids.Any(x => x == Guid.Empty))
            throw new DomainValidationException(
                "Mandant, Bankkonto und gültigen Datensatz wählen.");
    }
}
