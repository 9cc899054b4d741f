/*
 * Groups one company's VAT settings, policy, journals, reviews and payment proofs in one record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Vat;

/// <summary>
/// Record equality compares the three lists by reference, not by contents.
/// </summary>
public sealed record VatInput(
    Guid CompanyId,
    string CompanyName,
    VatSettings Settings,
    VatPolicy Policy,
    IReadOnlyList<VatJournal> Journals,
    IReadOnlyList<VatReview> Reviews,
    IReadOnlyList<VatPaymentProof> Payments);
