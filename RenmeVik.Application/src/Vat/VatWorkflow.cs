/*
 * Gathers one company's VAT data and builds the calculation input for a given year. VatWorkspace
 * filters the journals relevant to that year and keeps the newest review per journal. Input then
 * bundles these with that year's settings and the policy. VatPreview, VatReportPayload and
 * VatSavedReport each carry that input together with its result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenmeVik.Domain;
using RenmeVik.Domain.Vat;

namespace RenmeVik.Application.Vat;

public sealed record VatWorkspace(
    Guid CompanyId,
    string CompanyName,
    IReadOnlyList<VatJournal> Journals,
    VatPolicy? Policy,
    IReadOnlyList<VatSettings> Settings,
    IReadOnlyList<VatReview> ReviewHistory,
    IReadOnlyList<VatPaymentProof> Payments,
    IReadOnlyList<VatReportInfo> Reports,
    string Fingerprint)
{
    /// <summary>
    /// Returns journals booked in the year, journals named by that year's reviews, and invoice
    /// journals whose payment journal was booked in the year; for 2026, every journal booked
    /// earlier is also included.
    /// </summary>
    public IReadOnlyList<VatJournal> RelevantJournals(int year)
    {
        var journalIds = Journals
            .Where(x => x.BookingDate.Year == year)
            .Select(x => x.Id)
            .ToHashSet();
        var sourceIds = ReviewHistory.Where(x => x.Year == year).Select(x => x.JournalId).ToHashSet();
        sourceIds.UnionWith(Payments.Where(x => journalIds.Contains(x.PaymentJournalId)).Select(x => x.InvoiceJournalId));
        return Journals.Where(x =>
                journalIds.Contains(x.Id) ||
                sourceIds.Contains(x.Id) ||
                (year == 2026 && x.BookingDate.Year < year))
            .ToArray();
    }

    public VatInput Input(int year = 2026)
    {
        // When several settings share the year, the last one wins; missing settings or policy
        // throw a validation error.
        var settings = Settings.LastOrDefault(x => x.Year == year)
            ?? throw new DomainValidationException($"Zuerst geprüfte UStVA-Jahreseinstellungen für {year} speichern.");
        var policy = Policy ?? throw new DomainValidationException("Freigegebene Steuergrundlagen fehlen.");
        // Keeps only the highest-version review per journal, ordered by journal id so the sequence
        // is stable.
        var latest = ReviewHistory
            .Where(x => x.Year == year)
            .GroupBy(x => x.JournalId)
            .Select(x => x.MaxBy(r => r.Version)!)
            .OrderBy(x => x.JournalId)
            .ToArray();
        return new VatInput(
            CompanyId,
            CompanyName,
            settings,
            policy,
            RelevantJournals(year),
            latest,
            Payments);
    }
}

public sealed record VatPreview(
    string Fingerprint,
    Guid? PreviousReportId,
    VatInput Input,
    VatResult Result);

public sealed record VatReportPayload(
    VatInput Input,
    VatResult Result,
    string Note,
    bool WarningsConfirmed);

public sealed record VatSavedReport(
    VatReportInfo Info,
    VatReportPayload Payload,
    string Sha256);
