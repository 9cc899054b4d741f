/*
 * Builds and re-checks a local hand-over of a stored VAT return's field values, bound to a
 * company, a report id and the report's SHA-256 hash. Create copies the year's form fields,
 * skipping codes that start with T, formats each amount as canonical invariant-culture text and
 * appends field 83 for the payable amount. Validate repeats these structural checks on any
 * instance.
 */
using System.Globalization;
using RenmeVik.Domain.Vat;

namespace RenmeVik.Domain.Elster;

public sealed record ElsterPreparation(string Format, Guid CompanyId, Guid VatReportId, string VatReportSha256,
    int Year, VatFrequency Frequency, int Period, bool Amendment, IReadOnlyList<ElsterField> Fields)
{
    public const string FormatId = "RenmeVik.ElsterPreparation/1 – KEIN ELSTER-XML";

    public static ElsterPreparation Create(Guid company, Guid report, string sourceHash, VatResult result)
    {
        // The hash must be exactly 64 uppercase hex characters, so lowercase hex is rejected.
        if (company == Guid.Empty || report == Guid.Empty || sourceHash.Length != 64 || sourceHash.Any(c => !char.IsAsciiHexDigitUpper(c)))
        {
            throw new DomainValidationException("Vollständigen gespeicherten UStVA-Quellnachweis verwenden.");
        }
        // The return value is discarded, so only the call's side effects matter here.
        VatCalculator.Period(result.Year, result.Frequency, result.PeriodCode);
        var form = VatForm.ForYear(result.Year);
        var sourceFields = form.Fields.Where(x => !x.Code.StartsWith('T')).ToArray();
        // Codes must match in count and order, not just as a set.
        if (result.Rules != form.Rules || !result.Values.Select(x => x.Code).SequenceEqual(sourceFields.Select(x => x.Code)))
        {
            throw new DomainValidationException("UStVA-Quellkatalog passt nicht zur lokalen Übergabe des gewählten Jahres.");
        }
        var fields = sourceFields.Select(f => new ElsterField(f.Code,
            FormatAmount(result.Values.Single(x => x.Code == f.Code).DeclaredAmount, f.WholeEuros), f.WholeEuros))
            .ToList();
        // Field 83 holds the payable amount in cents, never whole euros.
        fields.Add(new("83", FormatAmount(result.Payable, false), false));
        var preparation = new ElsterPreparation(FormatId, company, report, sourceHash, result.Year,
            result.Frequency, result.PeriodCode, result.IsAmendment, fields);
        // Create never returns an instance that Validate would reject.
        preparation.Validate();
        return preparation;
    }

    public static string FormatAmount(decimal value, bool whole)
    {
        // 12.5 in a whole-euro field rounds to 12, so it throws. In a cent field, 12.5 formats as
        // 12.50.
        if (Math.Abs(value) > 92_233_720_368_547_758.07m || decimal.Round(value, whole ? 0 : 2) != value)
        {
            throw new DomainValidationException("Kennzahlenübergabe benötigt ganze EUR bzw. centgenaue Steuerbeträge im Centwertebereich.");
        }
        return value.ToString(whole ? "0" : "0.00", CultureInfo.InvariantCulture);
    }

    public void Validate()
    {
        VatCalculator.Period(Year, Frequency, Period);
        if (Format != FormatId || CompanyId == Guid.Empty || VatReportId == Guid.Empty || VatReportSha256.Length != 64
            || VatReportSha256.Any(c => !char.IsAsciiHexDigitUpper(c)))
        {
            throw new DomainValidationException("Ungültiger lokaler Übergabenachweis.");
        }
        var form = VatForm.ForYear(Year);
        // Expected order is the form's non-T codes, then 83, matching Create.
        var allowed = form.Fields.Where(x => !x.Code.StartsWith('T')).Select(x => x.Code).Append("83").ToArray();
        if (!Fields.Select(x => x.Code).SequenceEqual(allowed))
        {
            throw new DomainValidationException("Übergabe enthält fehlende, doppelte oder fremde Kennzahlen.");
        }
        foreach (var field in Fields)
        {
            var whole = field.Code != "83" && form.Field(field.Code).WholeEuros;
            // The reformatted value must equal the stored text, so 12.5 fails in a cent field
            // because the canonical form is 12.50.
            if (field.WholeEuros != whole || !decimal.TryParse(field.Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value) || FormatAmount(value, whole) != field.Value)
            {
                throw new DomainValidationException("Kennzahlenwert hat kein kanonisches lokales Zahlenformat.");
            }
        }
    }
}
