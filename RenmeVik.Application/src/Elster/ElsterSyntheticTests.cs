/*
 * Runs six fixed synthetic VAT scenarios through VatCalculator and ElsterPreparation and compares
 * each result with a hard-coded expected payable amount. Input builds, per scenario, one journal
 * of three lines and one review, varying the amounts, the booking side and the assignment codes.
 * Each outcome becomes a pass or fail case, and Run returns all cases together with the Rules
 * text. Calculation or preparation errors of three exception types become failed cases, so the run
 * does not stop on them.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Elster;
using RenmeVik.Domain.Vat;

namespace RenmeVik.Application.Elster;

/// <summary>Synthetische Eigenprüfung ausschließlich ohne Datenbank, Archiv, Anzeige, Versand und ERiC.</summary>
public static class ElsterSyntheticTests
{
    public const string Rules = "RenmeVik ELSTER-Vorbereitung / interner Selbsttest 1 / 2026";

    /// <summary>
    /// Each scenario adds exactly one case, passed or failed, in array order; exceptions of any
    /// other type escape Run.
    /// </summary>
    public static ElsterSelfTest Run()
    {
        var cases = new List<ElsterSelfTestCase>();
        foreach (var scenario in new[]
        {
            "Monat", "Quartal", "Berichtigung", "Negative Korrektur",
            "Vorsteuerüberschuss", "Rundungsabweichung"
        })
        {
            // Expected payable is -19 for the negative correction, -19.19 for the input-tax
            // surplus (the tax booked in Input) and 19 for the rest, including Rundungsabweichung,
            // where 19.19 tax is booked.
            var expected = scenario == "Negative Korrektur" ? -19m
                : scenario == "Vorsteuerüberschuss" ? -19.19m : 19m;

            try
            {
                var input = Input(scenario);
                // The second argument is 4 for Quartal and 10 otherwise; the third flag is set
                // only for Berichtigung, and the check later expects it back as
                // preparation.Amendment.
                var result = VatCalculator.Calculate(input, scenario == "Quartal" ? 4 : 10,
                    scenario == "Berichtigung");
                var preparation = ElsterPreparation.Create(input.CompanyId, Guid.Parse("00000000-0000-0000-0000-000000000015"),
                    new string('A', 64), result);
                preparation.Validate();
                // Field 83 must equal the expected amount formatted by this same call, so the case
                // also covers the projection into fields, not only the calculation.
                var expectedValue = ElsterPreparation.FormatAmount(expected, false);
                var passed = result.Payable == expected
                    && preparation.Fields.Single(x => x.Code == "83").Value == expectedValue
                    && preparation.Amendment == (scenario == "Berichtigung")
                    && (scenario != "Quartal" || (preparation.Frequency == VatFrequency.Quarterly
                        && result.From == new DateOnly(2026, 10, 1)
                        && result.Until == new DateOnly(2026, 12, 31)))
                    && (scenario != "Rundungsabweichung"
                        || result.Warnings.Count == 1 && result.Values.Single(x => x.Code == "81").Difference == 0.19m);
                cases.Add(new(scenario, passed, expected, result.Payable,
                    $"{preparation.Fields.Count} kanonische lokale Kennzahlen; keine amtliche ERiC-Prüfung"));
            }
            catch (Exception exception) when (exception is DomainValidationException or InvalidOperationException or OverflowException)
            {
                // A failed case records 0 as the actual payable, whatever was computed before the
                // exception.
                cases.Add(new(scenario, false, expected, 0m,
                    "Interne Berechnung/Projektion fehlgeschlagen; keine amtliche ERiC-Prüfung"));
            }
        }
        return new(Rules, cases);
    }

    private static VatInput Input(string scenario)
    {
        var company = Guid.Parse("00000000-0000-0000-0000-000000000001");
        var journal = Guid.Parse("00000000-0000-0000-0000-000000000002");
        var negative = scenario == "Negative Korrektur";
        var inputTaxSurplus = scenario == "Vorsteuerüberschuss";
        // Rundungsabweichung books net 100.99 and tax 19.19; Vorsteuerüberschuss also uses 19.19
        // tax on net 100; every other scenario uses 100 and 19.
        var net = scenario == "Rundungsabweichung" ? 100.99m : 100m;
        var tax = inputTaxSurplus || scenario == "Rundungsabweichung" ? 19.19m : 19m;
        var gross = net + tax;
        // For debit scenarios each line swaps its two amounts, and gross stays net plus tax, so
        // both sides still balance (119 against 100 + 19).
        var debit = inputTaxSurplus || negative;
        var date = new DateOnly(2026, 10, 2);
        var lines = new[]
        {
            new VatLine(0, Guid.Parse("00000000-0000-0000-0000-000000000003"), "SYNTH-OP15",
                "SYNTHETISCHES Gegenkonto", debit ? 0m : gross, debit ? gross : 0m),
            new VatLine(1, Guid.Parse("00000000-0000-0000-0000-000000000004"), "SYNTH-BASE15",
                "SYNTHETISCHE Grundlage", debit ? net : 0m, debit ? 0m : net),
            new VatLine(2, Guid.Parse("00000000-0000-0000-0000-000000000005"), "SYNTH-TAX15",
                "SYNTHETISCHE Steuer", debit ? tax : 0m, debit ? 0m : tax)
        };
        // Assignment indexes point at the lines above: the surplus assigns only the tax line to
        // code 66, while other scenarios assign the base to 81 and the tax to T81, both negated
        // for Negative Korrektur (-100 and -19).
        var assignments = inputTaxSurplus
            ? new[] { new VatAssignment(2, "66", date, tax, null, "SYNTHETISCHER Vorsteuerbeleg") }
            : new[]
            {
                new VatAssignment(1, "81", date, negative ? -net : net, null, "SYNTHETISCHER Leistungsnachweis"),
                new VatAssignment(2, "T81", date, negative ? -tax : tax, null, "SYNTHETISCHE Kontrollsteuer")
            };
        // Settings and the single agreed-method range cover all of 2026; frequency is quarterly
        // only for Quartal, and there are no documents or payment proofs.
        return new(company, "SYNTHETISCHER Selbsttest – kein echter Mandant",
            new(Guid.Parse("00000000-0000-0000-0000-000000000006"), 1, 2026,
                scenario == "Quartal" ? VatFrequency.Quarterly : VatFrequency.Monthly, 1, "SYNTHETISCHE Einstellung"),
            new(1, true, "SYNTHETISCHE Freigabe", new[] { new VatMethod(new(2026, 1, 1),
                new(2026, 12, 31), TaxationMethod.Agreed, "SYNTHETISCHER Methodennachweis") }),
            new[] { new VatJournal(journal, company, date, "SYNTH-15", "SYNTHETISCHE Testquelle", null, false, lines, Array.Empty<VatDocument>()) },
            new[] { new VatReview(Guid.Parse("00000000-0000-0000-0000-000000000007"), journal,
                1, 1, false, "SYNTHETISCHE Einzelprüfung", assignments) },
            Array.Empty<VatPaymentProof>());
    }
}
