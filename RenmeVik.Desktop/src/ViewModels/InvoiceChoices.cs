/*
 * Supplies small choice and input types for invoice output: formats, payment codes, partner and
 * document picker entries, and per-line ZUGFeRD inputs. ZugferdLineInput keeps a fixed description
 * and net amount with editable quantity, unit code and unit price text. It calls the supplied
 * callback on every change, and Read converts the text into ZugferdLineOptions.
 */
using RenmeVik.Application.Invoices;
using RenmeVik.Domain;
using RenmeVik.Domain.Partners;

namespace RenmeVik.Desktop.ViewModels;

public sealed record InvoiceOutputFormat(string Extension, string TemplateExtension, string Label, bool Zugferd = false);
public sealed class ZugferdLineInput : ObservableObject
{
    private string quantity, unit, price;
    private readonly string description;
    private readonly decimal net;
    private readonly Action changed;
    /// <summary>
    /// The unit starts as C62 while quantity and price start empty, so Read throws until both are
    /// filled in.
    /// </summary>
    public ZugferdLineInput(string description, decimal net, Action changed) { this.description = description; this.net = net; this.changed = changed; quantity = ""; unit = "C62"; price = "";
    }
    public string Description => description;
    public decimal Net => net;
    public string Quantity { get => quantity; set { if (Set(ref quantity, value)) changed(); } }
    public string UnitCode { get => unit; set { if (Set(ref unit, value)) changed(); } }
    public string UnitPrice { get => price; set { if (Set(ref price, value)) changed(); } }
    /// <summary>
    /// The unit code is trimmed and upper-cased; the quantity and price are parsed by Number.
    /// </summary>
    public ZugferdLineOptions Read() => new(Number(Quantity), UnitCode.Trim().ToUpperInvariant(), Number(UnitPrice));
    private static decimal Number(string value)
    {
        // Only a leading sign and a decimal comma are accepted: "12,5" gives 12.5, while "1.234,5"
        // or an empty field fails and throws.
        if (!decimal.TryParse(value,
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out decimal result))
            throw new DomainValidationException("Mengen und Einzelpreise als deutsche Dezimalzahl ohne Tausendertrennzeichen eingeben.");
        return result;
    }
}
public sealed record ZugferdPayment(string Code, string Label);
public sealed record InvoicePartnerChoice(BusinessPartner Partner, string AccountNumber)
{ public string Label => $"{Partner.Number} · {Partner.Profile.Name} · {AccountNumber}"; }
public sealed record InvoiceDocumentChoice(Guid? Id, string Label);
