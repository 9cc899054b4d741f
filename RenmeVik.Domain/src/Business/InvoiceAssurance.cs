/*
 * Immutable record bundling the version numbers, output choice, tax data, check flags and evidence
 * text for an invoice.
 */
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Domain.Business;

/// <summary>
/// The last five parameters are optional: Method and ReceivedOn default to null, TaxCompanyVersion
/// to zero, and both flags to false.
/// </summary>
public sealed record InvoiceAssurance(int CompanyVersion, int TaxVersion, InvoiceOutput Output, bool RecipientConsent, bool DomesticB2B, decimal? PreviousYearTurnover, DateOnly TaxDate, string TaxEvidence, Guid? DeferredTaxAccount, bool RecipientChecked, bool OriginalChecked, bool AccountsChecked, string FormatEvidence, TaxationMethod? Method = null, bool ExemptSection4No8To29 = false, DateOnly? ReceivedOn = null, int TaxCompanyVersion = 0, bool NonDeductibleInputTax = false);
