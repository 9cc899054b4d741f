using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Business;

/// <summary>
/// Versioned record of the business sender identity.
/// </summary>
public sealed record CompanyProfile(
    int Version,
    DateOnly ValidFrom,
    string LegalName,
    string Street,
    string PostalCode,
    string City,
    string Country,
    CompanyLegalForm LegalForm,
    string Seat,
    string RegisterCourt,
    string RegisterNumber,
    string Representatives,
    string TaxNumber,
    string VatId,
    string Contact,
    string Iban,
    string AccountHolder,
    string PaymentTerms,
    CompanyVatStatus VatStatus,
    ProfitMethod ProfitMethod,
    string Evidence)
{
    /// <summary>
    /// Derived blocks carry JsonIgnore, so serialized profiles hold only the constructor fields and
    /// these texts are rebuilt on every read. Address always contains two line breaks, even when
    /// every part is empty, so Sender's empty-entry filter never drops it and blank fields still
    /// leave empty lines in the sender column.
    /// </summary>
    [JsonIgnore] public string Address => $"{Street}\n{PostalCode} {City}\n{Country}";

    /// <summary>Legal details block for a GmbH / UG letterhead (the representatives alone for other legal forms).</summary>
    [JsonIgnore]
    public string LegalDetails =>
        LegalForm is CompanyLegalForm.GmbH or CompanyLegalForm.UG
            ? $"Rechtsform: {(LegalForm == CompanyLegalForm.GmbH ? "GmbH" : "UG (haftungsbeschränkt)")} · Sitz: {Seat} · {RegisterCourt} · {RegisterNumber}\nGeschäftsführung: {Representatives}"
            : Representatives;

    /// <summary>Sender column of an invoice: name, address, contact, VAT identity, GmbH details.</summary>
    [JsonIgnore]
    public string Sender => string.Join("\n", new[]
    {
        LegalName,
        Address,
        Contact,
        TaxNumber.Length > 0 ? "Steuernummer: " + TaxNumber : "",
        Partners.VatIdentity.Line(VatId),
        LegalDetails
    }.Where(x => x.Length > 0));

    /// <summary>Payment column of an invoice.</summary>
    [JsonIgnore]
    public string Payment => string.Join("\n", new[]
    {
        PaymentTerms,
        Iban.Length > 0 ? "IBAN: " + Iban + " · Kontoinhaber: " + AccountHolder : ""
    }.Where(x => x.Length > 0));
}
