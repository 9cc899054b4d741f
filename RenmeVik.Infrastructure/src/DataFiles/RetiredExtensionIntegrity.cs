/*
 * Checks the stored payroll history of each company listed in PayrollState. For each company it
 * reads the PayrollRecords rows in version order and checks the hash chain, the metadata, the
 * payload identity, the cent columns and the recalculation chains. It then compares the journal
 * links against the Journal objects found in the payloads. Any mismatch throws
 * InvalidDataException, and several JSON and parsing exception types are wrapped into one.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenmeVik.Infrastructure.DataFiles;

internal static class RetiredExtensionIntegrity
{
    public static async Task ValidateAsync(SqliteConnection connection, CancellationToken ct)
    {
        // All companies are read into a list, and that reader is closed before any per-company
        // query runs.
        var companies = new List<(Guid Id, long Events)>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT CompanyId,EventCount FROM PayrollState";
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) companies.Add((r.GetGuid(0), r.GetInt64(1)));
        }
        // Only the listed exception types are wrapped; InvalidDataException from the checks passes
        // through unchanged.
        try { foreach (var c in companies) await ValidateCompany(connection, c.Id, c.Events, ct); }
        catch (Exception ex) when (ex is JsonException or OverflowException or InvalidOperationException or ArgumentException or FormatException)
        { throw new InvalidDataException("Die Integritätsprüfung eines stillgelegten Altbestands ist fehlgeschlagen.", ex); }
    }
    private static async Task ValidateCompany(SqliteConnection connection, Guid company, long expected, CancellationToken ct)
    {
        // previous starts empty, so the first record's PreviousHash must be the empty string.
        var previous = ""; long count = 0; var ids = new HashSet<Guid>();
        var journals = new Dictionary<Guid, (Guid RunId, Guid JournalId)>(); var chains = new Dictionary<Guid, List<(int Index, int Total)>>();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id,Version,Kind,Payload,CreatedUtc,Actor,PreviousHash,Sha256,GrossCents,NetCents,PayoutCents,WageTaxCents,EmployeeSocialCents,EmployerSocialCents FROM PayrollRecords WHERE CompanyId=$c ORDER BY Version";
        cmd.Parameters.AddWithValue("$c", company);
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                var id = r.GetGuid(0); var version = r.GetInt64(1); var kind = r.GetInt32(2); var payload = r.GetString(3);
                var created = r.GetString(4); var actor = r.GetString(5); var old = r.GetString(6); var recordedHash = r.GetString(7);
                // The hash covers the JSON form of this anonymous object, so renaming or
                // reordering its properties changes every hash.
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { CompanyId = company, Version = version, Payload = payload, CreatedUtc = created, Actor = actor, PreviousHash = previous }))));
                // count goes up before each comparison, so versions must run 1, 2, 3 and so on.
                // Rows 1, 2, 4 fail on the third row, where count is 3.
                if (version != ++count || !ids.Add(id) || old != previous || recordedHash != hash) throw new InvalidDataException("Unvollständige oder veränderte Altbestandshistorie.");
                // The "O" round-trip format must parse and carry a zero offset. The actor must be
                // non-blank, at most 200 characters long and free of control characters.
                if (!DateTimeOffset.TryParseExact(created, "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var createdUtc) || createdUtc.Offset != TimeSpan.Zero
                    || string.IsNullOrWhiteSpace(actor) || actor.Length > 200 || actor.Any(char.IsControl)) throw new InvalidDataException("Ungültige Altbestandsmetadaten.");
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.GetProperty("Id").GetGuid() != id || root.GetProperty("Kind").GetInt32() != kind) throw new InvalidDataException("Altbestandskennung stimmt nicht überein.");
                // Without a Run object all six amounts stay zero, so the record's cent columns
                // must all be 0.
                var amounts = new decimal[6];
                if (root.TryGetProperty("Run", out var run) && run.ValueKind == JsonValueKind.Object)
                {
                    var result = run.GetProperty("Result");
                    // Employee and employer contributions are each summed over the whole
                    // Contributions array.
                    amounts = [Money(result.GetProperty("Gross")), Money(result.GetProperty("Net")), Money(result.GetProperty("Payout")), Money(result.GetProperty("WageTax")),
                        result.GetProperty("Contributions").EnumerateArray().Sum(x => Money(x.GetProperty("Employee"))),
                        result.GetProperty("Contributions").EnumerateArray().Sum(x => Money(x.GetProperty("Employer")))];
                    if (run.TryGetProperty("Recalculation", out var recalc) && recalc.ValueKind == JsonValueKind.Object)
                    {
                        var chainId = recalc.GetProperty("ChainId").GetGuid();
                        if (!chains.TryGetValue(chainId, out var parts)) chains[chainId] = parts = [];
                        // Each part records its Index, and the length of the Originals array
                        // serves as the total the chain claims.
                        parts.Add((recalc.GetProperty("Index").GetInt32(), recalc.GetProperty("Originals").GetArrayLength()));
                    }
                }
                // Columns 8 to 13 line up with Gross, Net, Payout, WageTax, employee and employer
                // contributions. The test is exact: Units 12345 at Scale 3 gives 12.345, and times
                // 100 that is 1234.5, which matches no integer column.
                for (var i = 0; i < 6; i++) if (amounts[i] * 100 != r.GetInt64(8 + i)) throw new InvalidDataException("Altbestands-Centwerte stimmen nicht mit den erhaltenen Originalwerten überein.");
                if (root.TryGetProperty("Journal", out var link) && link.ValueKind == JsonValueKind.Object)
                    journals.Add(id, (link.GetProperty("RunId").GetGuid(), link.GetProperty("JournalId").GetGuid()));
                // The stored hash has already been proved equal to the recomputed one and becomes
                // the link for the next row.
                previous = recordedHash;
            }
        // In every chain each part's total must equal the number of parts, and the indices must be
        // exactly 0 to n-1. Indices 0, 2, 1 with total 3 pass, while 0, 1 with total 3 fail.
        if (count != expected || chains.Values.Any(parts => parts.Any(x => x.Total != parts.Count) || !parts.Select(x => x.Index).Order().SequenceEqual(Enumerable.Range(0, parts.Count)))) throw new InvalidDataException("Altbestand ist unvollständig.");
        // The command is reused, so the $c parameter is still bound to the same company.
        cmd.CommandText = "SELECT RunId,JournalId,RecordId FROM PayrollJournalLinks WHERE CompanyId=$c";
        var links = 0;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                // A link row must name a record whose payload had a Journal object with the same
                // RunId and JournalId.
                if (!journals.TryGetValue(r.GetGuid(2), out var link) || link.RunId != r.GetGuid(0) || link.JournalId != r.GetGuid(1)) throw new InvalidDataException("Altbestands-/Journalverknüpfung ist beschädigt.");
                ++links;
            }
        // The counts must be equal, so fewer link rows than records with a Journal object fails.
        if (links != journals.Count) throw new InvalidDataException("Altbestands-/Journalverknüpfung fehlt.");
    }
    /// <summary>
    /// Converts Units at Scale 0 to 3 to a decimal amount; Units 1999 at Scale 2 gives 19.99.
    /// </summary>
    private static decimal Money(JsonElement value)
    {
        var units = value.GetProperty("Units").GetInt64();
        return value.GetProperty("Scale").GetInt32() switch
        { 0 => units, 1 => units / 10m,
          2 => units / 100m, 3 => units / 1000m,
          _ => throw new InvalidDataException("Ungültige Altbestandsgenauigkeit.") };
    }
}
