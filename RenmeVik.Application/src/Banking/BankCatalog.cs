/*
 * Immutable records for bank statement imports: an import keeps its parsed statement and source
 * text, entries refer to it by ImportId, and a catalog groups imports, entries, match history and
 * invoices under one Revision.
 */
using RenmeVik.Application.Invoices;
using RenmeVik.Domain.Banking;

namespace RenmeVik.Application.Banking;

public sealed record BankImport(
    Guid Id,
    Guid AccountId,
    string ExternalAccount,
    string FileName,
    string Sha256,
    DateTime TimestampUtc,
    string Actor,
    BankStatement Statement,
    string SourceText);

public sealed record BankEntry(
    Guid Id,
    Guid ImportId,
    Guid AccountId,
    string ExternalAccount,
    int Position,
    BankMovement Movement);

public sealed record BankCatalog(
    long Revision,
    IReadOnlyList<BankImport> Imports,
    IReadOnlyList<BankEntry> Entries,
    IReadOnlyList<BankMatch> History,
    InvoiceCatalog Invoices);

/// <summary>
/// Content is a byte array, so record equality compares it by reference, not by its bytes.
/// </summary>
public sealed record BankPreview(
    Guid CompanyId,
    Guid AccountId,
    long Revision,
    string FileName,
    byte[] Content,
    string Sha256,
    BankStatement Statement,
    IReadOnlyList<string> DuplicateReferences);
