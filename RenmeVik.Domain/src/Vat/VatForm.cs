/*
 * Maps each supported year to one shared VatForm instance holding rule text and a field catalog,
 * and looks up fields within that form's catalog.
 */
namespace RenmeVik.Domain.Vat;

public sealed class VatForm
{
    /// <summary>
    /// Lists exactly the years ForYear accepts; both years use the Vat2026 field list.
    /// </summary>
    public static IReadOnlyList<int> Years { get; } = Array.AsReadOnly(new[] { 2026, 2027 });

    private static readonly VatForm Form2026 = new("USt1A-2026 / BMF 29.12.2025 / RenmeVik Vorbereitung 1", Vat2026.Fields);
    private static readonly VatForm Form2027 = new("USt1A-2027 / Mein ELSTER / SelbenixDesk Vorbereitung 1", Vat2026.Fields);

    private VatForm(string rules, IReadOnlyList<VatField> fields)
    {
        Rules = rules;
        Fields = fields;
    }

    public string Rules { get; }
    public IReadOnlyList<VatField> Fields { get; }

    public static VatForm ForYear(int year) => year switch
    {
        2026 => Form2026,
        2027 => Form2027,
        _ => throw new DomainValidationException("Unterstützte UStVA-Jahre: 2026 und 2027.")
    };

    /// <summary>
    /// Same lookup as Vat2026.Field, but over this form's list and with its own error text.
    /// </summary>
    public VatField Field(string code)
        => Fields.SingleOrDefault(x => x.Code == code)
           ?? throw new DomainValidationException("Kennzahl gehört nicht zum gewählten UStVA-Katalog.");
}
