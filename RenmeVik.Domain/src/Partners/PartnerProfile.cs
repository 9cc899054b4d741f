/*
 * Validates and holds a business partner's name, contact person, postal address, e-mail, phone and
 * VAT identifier. Each text field passes through Text, which trims it and rejects values that are
 * too long or contain control characters. Only the name must be non-empty. The VAT identifier is
 * normalized by VatIdentity and is left out of written JSON when it is null.
 */
namespace RenmeVik.Domain.Partners;

using System.Net.Mail;
using System.Text.Json.Serialization;

public sealed record PartnerProfile
{
    public string Name { get; }
    public string Contact { get; }
    public string Street { get; }
    public string PostalCode { get; }
    public string City { get; }
    public string Country { get; }
    public string Email { get; }
    public string Phone { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string VatId { get; }

    public PartnerProfile(
        string name,
        string contact = "",
        string street = "",
        string postalCode = "",
        string city = "",
        string country = "",
        string email = "",
        string phone = "",
        string? vatId = null)
    {
        Name = Text(name, 240, "Name", true);
        Contact = Text(contact, 200, "Ansprechpartner");
        Street = Text(street, 240, "Straße");
        PostalCode = Text(postalCode, 20, "Postleitzahl");
        City = Text(city, 120, "Ort");
        Country = Text(country, 100, "Land");
        Email = Text(email, 254, "E-Mail");
        Phone = Text(phone, 60, "Telefon");
        VatId = VatIdentity.Normalize(vatId);

        if (Email.Length > 0 &&
            (!MailAddress.TryCreate(Email, out var parsedEmail) || parsedEmail.Address != Email))
            throw new DomainValidationException("Bitte eine einzelne gültige E-Mail-Adresse ohne Anzeigenamen eingeben.");
    }

    private static string Text(string? value, int maximum, string label, bool required = false)
    {
        var result = value?.Trim() ?? "";
        // Length is checked after trimming, so "  ab  " counts as 2. Because && binds before ||,
        // an empty value fails only for required fields.
        if (required && result.Length == 0 ||
            result.Length > maximum ||
            result.Any(char.IsControl))
            throw new DomainValidationException($"{label}: {(required ? "1" : "0")} bis {maximum} Zeichen ohne Steuerzeichen erforderlich.");
        return result;
    }
}
