/*
 * Defines the fixed 2026 VAT pre-return field catalog as a read-only list of VatField records and
 * lets callers look up one field by its code. A code outside the catalog raises a
 * DomainValidationException. Each record's flags tell consumers whether amounts are whole euros,
 * which signed Effect (1, 0 or -1) the value carries, which rate applies in basis points, and
 * whether the field is informational only.
 */
namespace RenmeVik.Domain.Vat;

/// <summary>
/// The optional parameters default to no debit sign, no rate, no output timing and not
/// informational, so most entries pass only code, label, WholeEuros and Effect. RateBasisPoints
/// counts hundredths of a percent, so 1900 means 19 %.
/// </summary>
public sealed record VatField(string Code,string Label,bool WholeEuros,int Effect,bool DebitPositive=false,int RateBasisPoints=0,bool OutputTiming=false,bool Information=false);
public static class Vat2026
{
 /// <summary>
 /// Same text as the 2026 form's Rules in VatForm.
 /// </summary>
 public const string Rules="USt1A-2026 / BMF 29.12.2025 / RenmeVik Vorbereitung 1";
 /// <summary>
 /// Codes are unique across the list, and Field relies on that: SingleOrDefault would throw
 /// InvalidOperationException rather than the domain error if a code appeared twice. Arguments are
 /// positional, so ("89", label, true, 1, true, 1900) sets WholeEuros, Effect 1, DebitPositive and
 /// a 19 % rate. Every entry with Information true carries Effect 0.
 /// </summary>
 public static readonly IReadOnlyList<VatField> Fields =Array.AsReadOnly(new[]
 {
  new VatField("81","Umsätze 19 %",true,1,false,1900,true), new VatField("86","Umsätze 7 %",true,1,false,700,true), new VatField("87","Umsätze 0 %",true,0,false,0,true), new VatField("35","Umsätze andere Steuersätze – Grundlage",true,0,false,0,true), new VatField("36","Umsätze andere Steuersätze – Steuer",false,1), new VatField("77","Land-/Forstwirtschaft: EU-Lieferungen",true,0), new VatField("76","Land-/Forstwirtschaft – Grundlage",true,0,false,0,true), new VatField("80","Land-/Forstwirtschaft – Steuer",false,1), new VatField("41","Innergemeinschaftliche Lieferungen mit USt-IdNr.",true,0), new VatField("44","Neue Fahrzeuge an Abnehmer ohne USt-IdNr.",true,0), new VatField("49","Neue Fahrzeuge außerhalb Unternehmen",true,0), new VatField("43","Weitere steuerfreie Umsätze mit Vorsteuerabzug",true,0), new VatField("48","Steuerfreie Umsätze ohne Vorsteuerabzug",true,0),
  new VatField("91","Steuerfreie innergemeinschaftliche Erwerbe",true,0,true), new VatField("89","Innergemeinschaftliche Erwerbe 19 %",true,1,true,1900), new VatField("93","Innergemeinschaftliche Erwerbe 7 %",true,1,true,700), new VatField("90","Innergemeinschaftliche Erwerbe 0 %",true,0,true), new VatField("95","Innergemeinschaftliche Erwerbe andere Sätze – Grundlage",true,0,true), new VatField("98","Innergemeinschaftliche Erwerbe andere Sätze – Steuer",false,1), new VatField("94","Neue Fahrzeuge – Erwerbsgrundlage",true,0,true), new VatField("96","Neue Fahrzeuge – Erwerbsteuer",false,1), new VatField("46","§13b Abs.1 – Grundlage",true,0,true), new VatField("47","§13b Abs.1 – Steuer",false,1), new VatField("73","§13b Grundstücksumsätze – Grundlage",true,0,true), new VatField("74","§13b Grundstücksumsätze – Steuer",false,1), new VatField("84","§13b weitere Leistungen – Grundlage",true,0,true), new VatField("85","§13b weitere Leistungen – Steuer",false,1), new VatField("42","Innergemeinschaftliche Dreiecksgeschäfte",true,0), new VatField("60","Leistender Unternehmer: §13b",true,0), new VatField("21","Nicht steuerbare sonstige Leistungen §18b",true,0), new VatField("45","Übrige nicht steuerbare Umsätze",true,0),
  new VatField("66","Abziehbare Vorsteuer aus Rechnungen",false,-1,true), new VatField("61","Vorsteuer aus innergemeinschaftlichem Erwerb",false,-1,true), new VatField("62","Entstandene Einfuhrumsatzsteuer",false,-1,true), new VatField("67","Vorsteuer aus §13b-Leistungen",false,-1,true), new VatField("63","Vorsteuer nach §23a",false,-1,true), new VatField("59","Vorsteuer neue Fahrzeuge außerhalb Unternehmen",false,-1,true), new VatField("64","Vorsteuerberichtigung §15a",false,-1,true), new VatField("65","Wechsel Besteuerungsform / Nachsteuer",false,1), new VatField("69","Weitere geschuldete Steuerbeträge",false,1), new VatField("39","Abzug festgesetzte Sondervorauszahlung",false,-1,true),
  new VatField("50","Ergänzung §17: Minderung Grundlage",true,0,true,0,false,true), new VatField("37","Ergänzung §17: Minderung Vorsteuer",false,0,false,0,false,true), new VatField("T81","Kontrollsteuer zu Kz81 (keine Kennzahl)",false,0,false,0,false,true), new VatField("T86","Kontrollsteuer zu Kz86 (keine Kennzahl)",false,0,false,0,false,true), new VatField("T89","Kontrollsteuer zu Kz89 (keine Kennzahl)",false,0,false,0,false,true), new VatField("T93","Kontrollsteuer zu Kz93 (keine Kennzahl)",false,0,false,0,false,true)
 });
 /// <summary>
 /// Scans the list linearly with ordinal, case-sensitive equality, so "t81" or a null code finds
 /// nothing and raises the domain exception. VatForm's 2026 and 2027 forms both use this same list.
 /// </summary>
 public static VatField Field(string code)=>Fields.SingleOrDefault(x=>x.Code==code)??throw new DomainValidationException("Kennzahl gehört nicht zum UStVA-Katalog 2026.");
}
