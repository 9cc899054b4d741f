/*
 * Immutable record linking an invoice journal to a payment journal, with an amount.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Vat;

public sealed record VatPaymentProof(Guid EventId, Guid InvoiceJournalId, Guid PaymentJournalId, decimal Amount);
