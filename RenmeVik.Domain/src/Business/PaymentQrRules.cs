/*
 * Builds the text payload for a GiroCode SEPA transfer QR after validating the holder name, IBAN,
 * BIC, amount and reference. Create normalizes its inputs and checks the IBAN shape, SEPA country
 * membership and checksum. It then checks that the BIC and IBAN countries agree and that the
 * amount is valid, and only then joins the payload lines. NormalizeBic can also be used on its
 * own.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenmeVik.Domain.Business;

public sealed record PaymentQrSettings(bool Enabled, string Bic = "");

/// <summary>GiroCode-Daten (Version 002) für eine SEPA-Überweisung.</summary>
public sealed record PaymentQr(string Name, string Iban, string Bic, decimal Amount, string Reference, string Payload);

public static class PaymentQrRules
{
    /// <summary>
    /// EEA countries. IBANs from OtherSepa are accepted too but additionally need a BIC.
    /// </summary>
    private static readonly string[] Eea = ["AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IS", "IE", "IT", "LV", "LI", "LT", "LU", "MT", "NL", "NO", "PL", "PT", "RO", "SK", "SI", "ES", "SE"];
    private static readonly string[] OtherSepa = ["GB", "CH", "MC", "SM", "AD", "VA", "ME", "AL", "MK", "MD", "RS"];

    public static bool Supports(SalesKind kind) => kind is SalesKind.Invoice or SalesKind.Advance or SalesKind.FinalInvoice;

    public static string NormalizeBic(string value)
    {
        var normalized = value.Trim().ToUpperInvariant();
        // An empty BIC stays allowed. Otherwise it needs 8 or 11 characters, the first six of them
        // letters.
        if (normalized.Length > 0 && !Regex.IsMatch(normalized, "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$", RegexOptions.CultureInvariant))
            throw new DomainValidationException("Zahlungs-QR: BIC mit 8 oder 11 gültigen Zeichen eingeben.");
        return normalized;
    }

    public static PaymentQr Create(string name, string iban, string bic, decimal amount, string reference)
    {
        name = name.Trim(); reference = reference.Trim(); iban = iban.Replace(" ", "").ToUpperInvariant(); bic = NormalizeBic(bic);
        if (name.Length is < 1 or > 70 || name.Any(char.IsControl) || reference.Length is < 1 or > 140 || reference.Any(char.IsControl))
            throw new DomainValidationException("Zahlungs-QR: Kontoinhaber (bis 70 Zeichen) und Rechnungsnummer (bis 140 Zeichen) ohne Zeilenumbrüche ergänzen.");
        if (!Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", RegexOptions.CultureInvariant)) throw new DomainValidationException("Zahlungs-QR: vollständige IBAN prüfen.");
        var country = iban[..2];
        if (!Eea.Contains(country) && !OtherSepa.Contains(country)) throw new DomainValidationException("Zahlungs-QR: IBAN liegt außerhalb des unterstützten SEPA-Raums.");
        if (country == "DE" && iban.Length != 22) throw new DomainValidationException("Zahlungs-QR: deutsche IBAN muss 22 Zeichen haben.");
        var remainder = 0;
        // IBAN checksum: the first four characters move to the end and each letter becomes its
        // two-digit value (A is 10, Z is 35). The number is then reduced modulo 97 digit by digit
        // to avoid overflow, and a valid IBAN leaves 1.
        foreach (var ch in iban[4..] + iban[..4]) foreach (var digit in char.IsAsciiDigit(ch) ? ch.ToString() : (ch - 55).ToString(CultureInfo.InvariantCulture))
        { remainder = (remainder * 10 + digit - '0') % 97; }
        if (remainder != 1) throw new DomainValidationException("Zahlungs-QR: IBAN-Prüfziffer stimmt nicht.");
        if (!Eea.Contains(country) && bic.Length == 0) throw new DomainValidationException("Zahlungs-QR: für diese IBAN außerhalb des EWR ist zusätzlich eine BIC erforderlich.");
        // Characters five and six of a BIC are its country code, so they must equal the IBAN's
        // country.
        if (bic.Length > 0 && bic[4..6] != country) throw new DomainValidationException("Zahlungs-QR: Länderkennung von BIC und IBAN stimmt nicht überein.");
        if (amount is < 0.01m or > 999_999_999.99m || decimal.Round(amount, 2) != amount) throw new DomainValidationException("Zahlungs-QR: centgenauer EUR-Betrag zwischen 0,01 und 999.999.999,99 erforderlich.");
        // Lines in order: service tag, version, UTF-8 character set, transfer type, BIC, name,
        // IBAN and an amount such as EUR12.50. Two empty lines follow for purpose and structured
        // reference, then the reference as free text.
        var payload = string.Join('\n', "BCD", "002", "1", "SCT", bic, name, iban, "EUR" + amount.ToString("0.00", CultureInfo.InvariantCulture), "", "", reference);
        if (System.Text.Encoding.UTF8.GetByteCount(payload) > 331) throw new DomainValidationException("Zahlungs-QR: Kontoinhaber und Rechnungsnummer sind zusammen zu lang (höchstens 331 UTF-8-Byte).");
        return new(name, iban, bic, amount, reference, payload);
    }
}
