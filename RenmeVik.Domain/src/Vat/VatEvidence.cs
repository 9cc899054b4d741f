/*
 * Immutable positional record holding one VAT evidence entry: its journal and review version,
 * account, code, tax date, amount and optional payment journal.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Vat;

public sealed record VatEvidence(
    Guid JournalId,
    string JournalNumber,
    int ReviewVersion,
    int SourcePosition,
    Guid AccountId,
    string AccountNumber,
    string Code,
    DateOnly TaxDate,
    decimal Amount,
    Guid? PaymentJournalId,
    string Evidence);
