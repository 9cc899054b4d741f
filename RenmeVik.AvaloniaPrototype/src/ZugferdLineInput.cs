/*
 * Holds the quantity, unit code and net price a user types for one numbered invoice line, calls
 * the supplied callback after every edit, and on Read turns these texts into line options or
 * throws a validation error.
 */
namespace RenmeVik.AvaloniaPrototype;

public sealed class ZugferdLineInput
{
    private readonly int number;
    private readonly Domain.Invoices.InvoiceLine line;
    private readonly Action changed;
    /// <summary>
    /// All three texts start empty, so Read throws until quantity and price have been entered.
    /// </summary>
    private string quantity, unit, price;

    public ZugferdLineInput(int number, Domain.Invoices.InvoiceLine line, Action changed)
    {
        this.number = number;
        this.line = line;
        this.changed = changed;
        quantity = ""; unit = ""; price = "";
    }

    public string Heading => $"{number} · {line.Description} · {line.Net:N2} EUR netto";
    public string QuantityLabel => $"Menge für Position {number}";
    public string UnitLabel => $"Einheitscode für Position {number}";
    public string PriceLabel => $"Nettopreis für Position {number}";

    public string Quantity
    {
        get => quantity;
        // The callback runs after the field is stored, on every assignment, even when the value is
        // unchanged.
        set { quantity = value; changed(); }
    }

    public string Unit
    {
        get => unit;
        set { unit = value; changed(); }
    }

    public string Price
    {
        get => price;
        set { price = value; changed(); }
    }

    internal Application.Invoices.ZugferdLineOptions Read()
    {
        decimal Number(string value)
        {
            // Only a leading sign and a decimal point are allowed, so surrounding whitespace or
            // group separators make the parse fail.
            if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowDecimalPoint, Program.German, out var result))
                throw new Domain.DomainValidationException(
                    $"Position {number}: Menge und Einzelpreis mit Dezimalkomma eingeben.");
            return result;
        }
        // The unit is trimmed and upper-cased, turning " h87 " into "H87"; the quantity is parsed
        // first, so a bad quantity throws before the price is checked.
        return new(Number(Quantity), Unit.Trim().ToUpperInvariant(), Number(Price));
    }
}
