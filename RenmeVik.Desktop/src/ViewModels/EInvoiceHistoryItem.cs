/*
 * Wraps one EInvoiceValidationInfo for display, exposing its fields as read-only properties and
 * turning the assessment status into text with EInvoiceAssessment.Label.
 */
using System;
using RenmeVik.Application.EInvoices;
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.Desktop.ViewModels;

public sealed record EInvoiceHistoryItem(EInvoiceValidationInfo Info)
{
    public int Version => Info.Version;
    public DateTime Timestamp => Info.TimestampUtc;
    public string Actor => Info.Actor;
    public string Status => EInvoiceAssessment.Label(Info.Assessment.Status);
    public string Rules => Info.Assessment.Rules;
}
