/*
 * Keeps a company's business records in SQLite through EF Core: it posts advance-payment tax,
 * exports an audit ZIP, checks the stored event history and records cash closes. SyncAdvanceAsync
 * runs on a context the caller supplies and uses ReadAsync, PostIntoAsync and AppendAsync on that
 * context. AuditPackageAsync opens its own context from contextFactory and reads everything
 * through one SQLite transaction, so the tables, originals and generated documents all come from
 * the same state. ValidateAsync works on a raw connection and matches the per-company hash chain
 * of BusinessEvents against the BusinessCashLocks rows.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.EInvoices;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
namespace RenmeVik.Infrastructure.Business;

public sealed partial class SqliteBusinessStore : IBusinessStore
{
    /// <summary>
    /// Source of the short-lived LedgerDbContext instances that AuditPackageAsync opens and
    /// disposes.
    /// </summary>
    private IDbContextFactory<LedgerDbContext> contextFactory;
    private string actorName;
    private ILocalEInvoiceEngine? eInvoiceEngine;
    /// <summary>
    /// Supplies the UTC timestamp written into datenmodell.json.
    /// </summary>
    private readonly TimeProvider time;
    /// <summary>
    /// Brings the tax posted for an issued advance document in line with what has been paid on its
    /// invoice. Without such a document it hands off to SyncDeferredTaxAsync. It refuses to run
    /// once an issued document lists the advance in its Advances, or once the invoice carries a
    /// discount or offset.
    /// </summary>
    internal async Task SyncAdvanceAsync(LedgerDbContext db, Guid company, Guid invoiceId, DateOnly date, CancellationToken ct)
    {
        var data = await ReadAsync(db, company, ct);
        var advance = data.Documents.SingleOrDefault(x => x.InvoiceId == invoiceId && x.Kind == SalesKind.Advance && x.State == DocumentState.Issued);
        if (advance is null) { await SyncDeferredTaxAsync(db, company, invoiceId, date, ct); return; }
        if (data.Documents.Any(x => x.State == DocumentState.Issued && x.Advances?.Contains(advance.Id) == true)) throw new DomainValidationException("Abschlag ist bereits in einer Schlussrechnung verrechnet. Zuerst deren Korrektur vornehmen.");
        // DateOnly.MaxValue projects the invoice over all of its events, so open.Paid is the total
        // paid to date.
        var open = InvoiceRules.Project(data.Invoices.Invoices.Single(x => x.Id == invoiceId), data.Invoices.Events, DateOnly.MaxValue);
        if (open.Discount != 0 || open.Offset != 0) throw new DomainValidationException("Abschläge mit Skonto oder Gutschrift zuerst ausdrücklich korrigieren; keine automatische Anzahlungssteuer erfinden.");
        var previous = data.Latest<AdvanceTax>("advance-tax").SingleOrDefault(x => x.DocumentId == advance.Id);
        // Each line's target tax is its share of the payment. For example, line tax 190, paid 595
        // and gross 1190 give 190 * 595 / 1190 = 95.
        var targets = advance.Lines.Select(x => BusinessRules.Round(x.Tax * open.Paid / advance.Gross)).ToArray();
        var entries = new List<JournalLine>();
        for (var i = 0; i < advance.Lines.Count; i++)
        {
            // Only the change since the last recorded amounts is posted. If 60 was recorded and
            // the target is 95, then d = 35. Entries line up by index with previous.Amounts.
            var d = targets[i] - (previous?.Amounts[i] ?? 0);
            if (d != 0)
            {
                var x = advance.Lines[i];
                // Each change is a balanced pair between the line's account and its tax account. A
                // negative d swaps the two columns.
                entries.Add(new(x.AccountId, Math.Max(0, d), Math.Max(0, -d)));
                entries.Add(new(x.TaxAccountId!.Value, Math.Max(0, -d), Math.Max(0, d)));
            }
        }
        if (entries.Count > 0) await PostIntoAsync(db, company, date, "AZ-USt-" + advance.Number, "Umsatzsteuer aus zugeordneter Anzahlungszahlung", entries, Actor, ct);
        // The targets are appended even when nothing was posted, so the next sync compares against
        // the current amounts.
        await AppendAsync(db, data, advance.Id, "advance-tax", new AdvanceTax(advance.Id, targets), ct);
    }
    /// <summary>
    /// Builds a ZIP holding the company's CSV tables, original receipts, generated PDF/XML
    /// documents, cancellation PDFs and bank sources, plus a description, an index and a hash list.
    /// </summary>
    public async Task<byte[]> AuditPackageAsync(Guid company, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct);
        await db.Database.OpenConnectionAsync(ct);
        // Every read below uses this one transaction, so all the parts of the package come from a
        // single consistent database state.
        await using var tx = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(true);
        await using var use = await db.Database.UseTransactionAsync(tx, ct);
        var data = await ReadAsync(db, company, ct);
        // SQLite's reader pragma and CSV cells are text contracts, not culture-sensitive rendering.
        var payload = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // Use the transaction's connection only; opening another pool/database connection would break read-your-transaction.
        var connection = db.Database.GetDbConnection();
        var tables = new List<string>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) tables.Add(reader.GetString(0));
        }
        foreach (var table in tables)
        {
            // Table names are put straight into SQL text, so only plain identifiers get through.
            // Payroll tables are always left out.
            if (!System.Text.RegularExpressions.Regex.IsMatch(table, "^[A-Za-z][A-Za-z0-9_]*$") || table.StartsWith("Payroll", StringComparison.Ordinal)) continue;
            var columns = new List<string>();
            await using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = $"PRAGMA table_info(\"{table}\")"; await using var r = await cmd.ExecuteReaderAsync(ct); while (await r.ReadAsync(ct)) columns.Add(r.GetString(1)); }
            // A table is exported only if it can be limited to this company. Companies is filtered
            // by its own Id.
            if (!columns.Contains("CompanyId") && table != "Companies") continue;
            var csv = new StringBuilder(); csv.AppendLine(string.Join(';', columns.Select(Csv)));
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The company id is passed as a parameter. Only the table and column names are put
                // into the text.
                cmd.CommandText = $"SELECT * FROM \"{table}\" WHERE {(table == "Companies" ? "Id" : "CompanyId")}=$company";
                var p = cmd.CreateParameter(); p.ParameterName = "$company"; p.Value = company; cmd.Parameters.Add(p);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) csv.AppendLine(string.Join(';', Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i) is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "").Select(Csv)));
            }
            // Each CSV starts with the UTF-8 BOM, matching the encoding stated in
            // datenmodell.json.
            payload["tabellen/" + table + ".csv"] = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        }
        foreach (var d in await db.Documents.AsNoTracking().Where(x => x.CompanyId == company).ToListAsync(ct))
        {
            // One original whose bytes do not match its stored hash or length aborts the whole
            // export.
            if (Convert.ToHexString(SHA256.HashData(d.Content)) != d.Sha256 || d.Content.Length != d.ByteCount) throw new InvalidDataException("Originalbeleg hat die Hashprüfung nicht bestanden.");
            // The extension is kept only if it is at most 12 characters of letters, digits, '.',
            // '_' or '-'; otherwise ".bin" is used. For example, "scan.pdf" keeps ".pdf".
            var e = Path.GetExtension(d.FileName); if (e.Length > 12 || e.Any(c => !(char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-'))) e = ".bin";
            payload[$"originale/{d.Id:N}{e}"] = d.Content;
        }
        foreach (var s in data.Documents.Where(x => x.Pdf?.Length > 0)) payload[$"dokumente/{s.Id:N}.pdf"] = s.Pdf!;
        foreach (var s in data.Documents.Where(x => x.EInvoiceXml?.Length > 0))
        {
            payload[$"dokumente/{s.Id:N}.xml"] = s.EInvoiceXml!;
            payload[$"dokumente/{s.Id:N}.pruefung.txt"] = Encoding.UTF8.GetBytes(s.TechnicalReport);
        }
        foreach (var c in data.Latest<BusinessCancellation>("cancellation")) payload[$"stornierungen/{c.DocumentId:N}.pdf"] = c.Pdf;
        foreach (var b in await db.BankImports.AsNoTracking().Where(x => x.CompanyId == company).ToListAsync(ct))
        {
            if (Convert.ToHexString(SHA256.HashData(b.Content)) != b.Sha256) throw new InvalidDataException("Bankquelle hat die Hashprüfung nicht bestanden.");
            // Wrapped ".ldbank" sources are split into the original CSV bytes and the import
            // profile as JSON.
            if (Path.GetExtension(b.FileName) == ".ldbank")
            {
                var source = FlexibleBankCsv.Unwrap(b.Content);
                payload[$"bankquellen/{b.Id:N}.csv"] = source.Original;
                payload[$"bankquellen/{b.Id:N}.profil.json"] = JsonSerializer.SerializeToUtf8Bytes(source.Profile);
            }
            else payload[$"bankquellen/{b.Id:N}{Path.GetExtension(b.FileName)}"] = b.Content;
        }
        payload["datenmodell.json"] = JsonSerializer.SerializeToUtf8Bytes(new { format = "RenmeVik-Pruefpaket-1", company, revision = data.Revision, timestampUtc = time.GetUtcNow(), tables = tables.Where(t => !t.StartsWith("Payroll", StringComparison.Ordinal)).ToArray(), encoding = "UTF-8 BOM", delimiter = ";", bytes = "Base64 in CSV; Originalbelege zusätzlich binär", csvFormulas = "Text mit führenden =,+,-,@ ist mit Apostroph geschützt; führendes Apostroph ist verdoppelt." });
        payload["LIESMICH.txt"] = Encoding.UTF8.GetBytes("GDesk – zusammenhängendes lokales Prüfungspaket\r\n\r\nAlle gespeicherten Buchhaltungsjahre des ausgewählten Mandanten, ohne Schlüssel oder Profile anderer Mandanten. Tabellen enthalten Primär-/Fremdschlüssel und Historien. Originalbelege liegen unverändert separat vor; zugehörige Namen/Hashes stehen in Documents.csv. Ausgestellte Dokumente liegen zusätzlich als PDF vor. CSV-Binärwerte sind Base64, Beträge mit Cents im Spaltennamen sind ganzzahlige Centwerte.\r\n\r\nDie SHA256SUMS.json enthält alle Inhaltsdateien. Sie schützt den übertragenen Stand gegen versehentliche Veränderung, ist keine externe Signatur. index.xml beschreibt dieses GDesk-Format; kein behaupteter amtlicher GDPdU-/Z3-Importstandard und keine Übermittlung. Fachliche Vollständigkeit, Aufbewahrung und Verfahrensdokumentation sind separat zu prüfen.\r\n\r\nDer Export ist unverschlüsselt und enthält personenbezogene Daten.\r\n");
        // Lists every file added so far with its size and SHA-256. index.xml does not list itself.
        payload["index.xml"] = Encoding.UTF8.GetBytes(new XDocument(new XElement("RenmeVikPruefpaket", new XAttribute("version", "1"), new XAttribute("company", company), payload.Select(x => new XElement("datei", new XAttribute("pfad", x.Key), new XAttribute("bytes", x.Value.LongLength), new XAttribute("sha256", Convert.ToHexString(SHA256.HashData(x.Value))))))).ToString());
        // Added after index.xml, so it covers index.xml and every other file but not itself.
        payload["SHA256SUMS.json"] = JsonSerializer.SerializeToUtf8Bytes(payload.ToDictionary(x => x.Key, x => Convert.ToHexString(SHA256.HashData(x.Value))));
        // The 512 MiB limit applies to the uncompressed payload and is checked before any ZIP
        // bytes are written.
        if (payload.Sum(x => x.Value.LongLength) > 512L * 1024 * 1024) throw new InvalidDataException("Prüfpaket überschreitet 512 MiB. Exportumfang vor weiterer Verarbeitung aufteilen.");
        // Entries are written in the ordinal key order of the SortedDictionary. leaveOpen keeps
        // the stream usable once the archive is disposed, and disposing it first writes the ZIP
        // directory before ToArray.
        using var stream = new MemoryStream(); using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) foreach (var i in payload) { using var output = zip.CreateEntry(i.Key, CompressionLevel.Optimal).Open(); await output.WriteAsync(i.Value, ct); }
        await tx.CommitAsync(ct);
        return stream.ToArray();
    }
    /// <summary>
    /// Quotes every cell and doubles any inner quotes. If the cell, after leading whitespace,
    /// starts with =, +, - or @, or if it starts with an apostrophe, an apostrophe is put in front.
    /// So "-5" becomes "'-5" and "'x" becomes "''x".
    /// </summary>
    private static string Csv(string s)
    {
        if (s.StartsWith('\'') || s.TrimStart().StartsWith('=') || s.TrimStart().StartsWith('+') || s.TrimStart().StartsWith('-') || s.TrimStart().StartsWith('@')) s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Replays all business events in revision order and throws InvalidDataException on the first
    /// inconsistency.
    /// </summary>
    internal static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        var chains = new Dictionary<Guid, string>(); var closes = new Dictionary<Guid, (Guid company, CashClose close)>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT CompanyId,Revision,EntityId,Kind,Json,PreviousHash,Hash,Timestamp,Actor FROM BusinessEvents ORDER BY Revision";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var c = Guid.Parse(r.GetString(0));
                var ev = new BusinessEvent(r.GetInt64(1), Guid.Parse(r.GetString(2)), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), DateTimeOffset.Parse(r.GetString(7), CultureInfo.InvariantCulture), r.GetString(8));
                // Chains are kept per company. An event's PreviousHash must equal the last hash
                // seen for its company, or be empty for that company's first event, and its
                // recomputed Hash must match the stored one.
                if (ev.PreviousHash != (chains.GetValueOrDefault(c) ?? "") || Hash(c, ev) != ev.Hash) throw new InvalidDataException("Historie der Geschäftsvorgänge ist beschädigt.");
                // Parsing alone rejects malformed JSON before the typed checks below.
                using var document = JsonDocument.Parse(ev.Json);
                chains[c] = ev.Hash;
                if (ev.Kind == "document") DocumentConvenienceRules.Validate(JsonSerializer.Deserialize<SalesDocument>(ev.Json)!);
                if (ev.Kind == "article") DocumentConvenienceRules.Validate(JsonSerializer.Deserialize<Article>(ev.Json)!);
                // Add throws if two cash-close events share an EntityId.
                if (ev.Kind == "cash-close") closes.Add(ev.EntityId, (c, JsonSerializer.Deserialize<CashClose>(ev.Json)!));
            }
        }
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id,CompanyId,AccountId,ClosedOn FROM BusinessCashLocks";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Each lock consumes its matching close, which must have the same company, account
                // and date. A lock with no close fails here.
                var id = Guid.Parse(r.GetString(0)); if (!closes.Remove(id, out var close) || close.company != Guid.Parse(r.GetString(1)) || close.close.AccountId != Guid.Parse(r.GetString(2)) || close.close.Date != DateOnly.Parse(r.GetString(3), CultureInfo.InvariantCulture)) throw new InvalidDataException("Kassenabschluss und Buchungssperre stimmen nicht überein.");
            }
        }
        // Any close left over had no lock row.
        if (closes.Count != 0) throw new InvalidDataException("Buchungssperre eines Kassenabschlusses fehlt.");
    }
    /// <summary>
    /// Runs the close through WriteAsync, passing the caller's revision and the company data it
    /// loads.
    /// </summary>
    public Task CloseCashAsync(Guid company, long revision, CashClose close, CancellationToken ct = default) => WriteAsync(company, revision, (db, data) => CloseCashAsync(db, data, company, close, ct), ct);
}
