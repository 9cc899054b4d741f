/*
 * Turns one company's booked journals for a single month into DATEV export rows after checking the
 * settings, tenant ownership, account mappings and every journal line. Build runs Validate first,
 * checks each mapping against its account, then handles the entries in the period in date and id
 * order. Each entry yields either one tax-automatic row from AutomaticRow or one row per
 * debit/credit pairing. Reversals are checked against their original and exported with the
 * original's sides plus a reversal flag. Any rule breach aborts the whole batch.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Datev;

public static class DatevBatch
{
    public static IReadOnlyList<DatevRow> Build(Guid company, DatevSettings settings,
        IReadOnlyList<DatevAccount> accounts, IReadOnlyList<DatevJournal> journal, DatevTaxProfile? taxProfile = null)
    {
        Validate(settings);
        // Every account and journal must belong to the requested company, and an empty company id
        // fails too.
        if (company == Guid.Empty || accounts.Any(x => x.CompanyId != company) || journal.Any(x => x.CompanyId != company))
            Fail("Mandantenfremde Exportdaten.");
        // Validate has already rejected duplicate source accounts, so ToDictionary cannot meet a
        // duplicate key here.
        var map = settings.Mappings.ToDictionary(x => x.AccountId, x => x.Target);
        foreach (var pair in settings.Mappings)
        {
            var account = accounts.SingleOrDefault(x => x.Id == pair.AccountId) ??
                          throw new DomainValidationException("Zielkontozuordnung verweist auf ein fremdes oder fehlendes Konto.");
            // Personal accounts, and those with Personal unset, need one extra digit: with
            // AccountLength 4 a ledger target is "1200" and a personal one "10000". The pattern
            // also forbids a leading zero.
            var expectedDigits = settings.AccountLength + (account.Personal != false ? 1 : 0);
            if (pair.Target.Length != expectedDigits ||
                !System.Text.RegularExpressions.Regex.IsMatch(pair.Target, "^[1-9][0-9]+$"))
                Fail($"Zielkonto für {account.Number}: genau {expectedDigits} Ziffern ohne führende Null erforderlich.");
        }
        string target(Guid id) => map.TryGetValue(id, out var value)
            ? value
            : throw new DomainValidationException("Zielkontozuordnung fehlt für " +
                                                  accounts.Single(x => x.Id == id).Number + ".");
        // Both period bounds are inclusive, and ordering by date then id keeps the row order
        // stable between runs.
        var entries = journal.Where(x => x.Date >= settings.From && x.Date <= settings.Until)
            .OrderBy(x => x.Date).ThenBy(x => x.Id).ToArray();
        if (entries.Length == 0) Fail("Keine gebuchten Journale im gewählten Zeitraum.");
        var rows = new List<DatevRow>();
        foreach (var entry in entries)
        {
            // The text checks run before the pattern match, so a null number fails with a domain
            // message.
            Text(entry.Number, 36, "Belegnummer");
            Text(entry.Text, 60, "Buchungstext");
            if (!System.Text.RegularExpressions.Regex.IsMatch(entry.Number, "^[A-Za-z0-9_$&%*+/-]+$"))
                Fail("Belegnummer " + entry.Number + ": nur ASCII-Buchstaben, Ziffern, _ $ & % * + - / erlaubt.");
            ValidateLines(entry);
            var source = entry;
            if (entry.ReversesId is { } originalId)
            {
                // The original is looked up in the whole journal list, not only the period. It
                // must match line by line with debit and credit swapped, and rows are then built
                // from the original's lines.
                source = journal.SingleOrDefault(x => x.Id == originalId) ??
                         throw new DomainValidationException("Stornooriginal fehlt im Export-Lesesnapshot.");
                if (source.ReversesId != null || source.Lines.Count != entry.Lines.Count ||
                    source.Lines.Where((line, i) =>
                    line.Position != entry.Lines[i].Position || line.AccountId != entry.Lines[i].AccountId ||
                    line.Debit != entry.Lines[i].Credit || line.Credit != entry.Lines[i].Debit).Any())
                    Fail("Storno stimmt nicht mit den umgekehrten Originalzeilen überein.");
            }
            var debits = source.Lines.Where(x => x.Debit > 0).ToArray();
            var credits = source.Lines.Where(x => x.Credit > 0).ToArray();
            // When one side has a single line, each line of the other side pairs with it
            // unambiguously: a debit of 119 against credits of 100 and 19 gives two rows, 100 and
            // 19.
            if (debits.Length > 1 && credits.Length > 1)
                Fail(entry.Number + ": Mehrfach-Soll und Mehrfach-Haben sind im begrenzten Export nicht eindeutig zuordenbar.");
            if (taxProfile is not null)
            {
                var automatic = AutomaticRow(entry, source, taxProfile, target);
                if (automatic is not null)
                {
                    rows.Add(automatic);
                    if (rows.Count > 99_999) Fail("Mehr als 99.999 Exportzeilen. Zeitraum verkleinern.");
                    continue;
                }
            }
            foreach (var debit in debits)
            foreach (var credit in credits)
            {
                // The row amount comes from the side that has several lines; in the one-to-one
                // case both amounts are equal because ValidateLines enforces balance.
                var amount = debits.Length == 1 ? credit.Credit : debit.Debit;
                if (amount > 9_999_999_999.99m) Fail("DATEV-Umsatz überschreitet zehn Vorkommastellen.");
                rows.Add(new(entry.Id, entry.ReversesId, debit.Position, credit.Position, amount, "S",
                    target(debit.AccountId), target(credit.AccountId), entry.Date, entry.Number, entry.Text,
                    entry.ReversesId != null));
                if (rows.Count > 99_999) Fail("Mehr als 99.999 Exportzeilen. Zeitraum verkleinern.");
            }
        }
        return rows.AsReadOnly();
    }

    private static DatevRow? AutomaticRow(DatevJournal entry, DatevJournal source, DatevTaxProfile profile,
        Func<Guid, string> target)
    {
        // A rule applies when the date lies in its inclusive range and its base account occurs in
        // the source journal.
        DatevTaxRule[] rulesAt(DateOnly date) => profile.Rules.Where(rule => rule.From <= date && date <= rule.Until &&
                                                source.Lines.Any(line => line.AccountId == rule.BaseAccountId)).ToArray();
        var rules = rulesAt(source.Date);
        var taxLines = source.Lines.Where(line => profile.TaxAccounts.Contains(line.AccountId)).ToArray();
        // Entries with no tax rule and no tax account fall back to plain debit/credit rows in
        // Build.
        if (rules.Length ==0 && taxLines.Length == 0) return null;
        DomainValidationException unsafeTax() => new(
            entry.Number + ": Steuerbuchung kann nicht eindeutig an die DATEV-Steuerautomatik übergeben werden. " +
            "Steuerzuordnung, Journalzeilen und Zielkonten prüfen.");
        // Only the plain three-line shape is accepted: one matching rule, one tax line and one
        // remaining gross line. Anything else throws instead of falling back.
        if (rules.Length != 1 || taxLines.Length != 1 || source.Lines.Count != 3) throw unsafeTax();
        var rule = rules[0];
        var taxLine = taxLines[0];
        if (rule.TaxAccountId != taxLine.AccountId || rule.BaseAccountId == taxLine.AccountId ||
            rule.Category is not (TaxCategory.OutputVat or TaxCategory.InputVat) ||
            rule.RateBasisPoints is not (700 or 1900)) throw unsafeTax();
        var bases = source.Lines.Where(line => line.AccountId == rule.BaseAccountId).ToArray();
        if (bases.Length != 1) throw unsafeTax();
        var basis = bases[0];
        var gross = source.Lines.Single(line => line.Position != basis.Position && line.Position != taxLine.Position);
        var debitSide = basis.Debit > 0;
        // Base and tax must sit on the same side, and the gross line on the opposite one.
        if (debitSide != taxLine.Debit > 0 || debitSide == (gross.Debit > 0)) throw unsafeTax();
        // A reversal needs a rule that is identical apart from its validity range and is also in
        // force on the reversal date.
        if (entry.ReversesId != null &&
            !rulesAt(entry.Date).Any(other => other with { From = rule.From, Until = rule.Until } == rule))
            throw unsafeTax();
        var total = gross.Debit + gross.Credit;
        // Net is derived from gross. At 1900 basis points, 119.00 / 1.19 = 100.00, the base line
        // must hold exactly that, and the tax amount is 119.00 - 100.00 = 19.00.
        var net = decimal.Round(total / (1m + rule.RateBasisPoints / 10_000m), 2, MidpointRounding.AwayFromZero);
        if (basis.Debit + basis.Credit != net)
            throw unsafeTax();
        if (total > 9_999_999_999.99m) Fail("DATEV-Umsatz überschreitet zehn Vorkommastellen.");
        var debit = debitSide ? basis : gross;
        var credit = debitSide ? gross : basis;
        // The row carries the gross total. The tax line appears only as its position, target
        // account, rate and tax amount.
        return new DatevRow(entry.Id, entry.ReversesId, debit.Position, credit.Position, total, "S",
            target(debit.AccountId), target(credit.AccountId), entry.Date, entry.Number, entry.Text, entry.ReversesId != null,
            new(taxLine.Position, target(taxLine.AccountId), rule.RateBasisPoints, total - net));
    }

    public static void Validate(DatevSettings s)
    {
        if (s.Advisor is <1001 or >9999999 || s.Client is < 1 or > 99999 || s.AccountLength is < 4 or > 8)
            Fail("Beraternummer 1001–9999999, Mandantennummer 1–99999 und Sachkontenlänge 4–8 erforderlich.");
        // The financial year must start on 1 January, and From and Until must fall in the same
        // month of that year.
        if (s.YearStart.Year is < 2000 or > 2099 || s.YearStart.Month != 1 || s.YearStart.Day != 1 ||
            s.From.Year != s.YearStart.Year || s.Until.Year != s.From.Year || s.From.Month != s.Until.Month ||
            s.From > s.Until)
            Fail("Dieser Export unterstützt Kalendergeschäftsjahre 2000–2099 und einen Zeitraum innerhalb eines Monats.");
        // The label is not trimmed, and spaces are allowed inside it. A blank label fails in Text
        // before the pattern runs.
        Text(s.Label, 30, "Stapelbezeichnung");
        if (!System.Text.RegularExpressions.Regex.IsMatch(s.Label, @"^[A-Za-z0-9_. /-]+$"))
            Fail("Stapelbezeichnung: nur ASCII-Buchstaben, Ziffern, _ . / - und Leerzeichen.");
        if (!s.ManualTaxConfirmed)
            Fail("Passende DATEV-Zielkonten und deren Steuerfunktionen zuerst bestätigen.");
        Text(s.ReviewNote, 1000, "Prüfvermerk");
        // Mappings must be one-to-one: no source account and no target number may appear twice.
        if (s.Mappings.Count == 0 || s.Mappings.Any(x => x.AccountId == Guid.Empty || x.Target is null) ||
            s.Mappings.Select(x => x.AccountId).Distinct().Count() != s.Mappings.Count ||
            s.Mappings.Select(x => x.Target).Distinct(StringComparer.Ordinal).Count() != s.Mappings.Count)
            Fail("Jedes Quell- und Zielkonto muss eindeutig zugeordnet sein.");
    }

    private static void ValidateLines(DatevJournal entry)
    {
        // Each line needs exactly one positive side with at most two decimals, and positions must
        // be distinct and non-negative. Total debit must equal total credit.
        if (entry.Id == Guid.Empty || entry.Lines.Count < 2 || entry.Lines.Select(x => x.Position).Distinct().Count() != entry.Lines.Count ||
            entry.Lines.Any(x => x.Position < 0 || x.AccountId == Guid.Empty || x.Debit < 0 || x.Credit < 0 ||
            x.Debit > 0 == x.Credit > 0 || decimal.Round(x.Debit, 2) != x.Debit || decimal.Round(x.Credit, 2) != x.Credit ||
            x.Debit > 92_233_720_368_547_758.07m || x.Credit > 92_233_720_368_547_758.07m) || entry.Lines.Sum(x => x.Debit) != entry.Lines.Sum(x => x.Credit))
            Fail("Ungültige oder unausgeglichene Journalzeilen.");
    }

    private static void Text(string? value, int max, string name)
    {
        // Unlike ConfigurationText.Required, this check does not trim, so surrounding spaces count
        // toward the limit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl))
            Fail($"{name}: 1–{max} Zeichen ohne Steuerzeichen erforderlich; nichts wird abgeschnitten.");
    }

    private static void Fail(string message) => throw new DomainValidationException(message);
}
