/*
 * Describes how a CSV file is read: its delimiter, date and decimal formats, target account and
 * the column for each field.
 */
namespace RenmeVik.Domain.Business;

/// <summary>
/// Every column name is nullable and may be left unset; Encoding defaults to "utf-8".
/// </summary>
public sealed record CsvProfile(
    Guid Id,
    string Name,
    string Delimiter,
    string DateFormat,
    string DecimalSeparator,
    string Account,
    string? DateColumn,
    string? ValueDateColumn,
    string? AmountColumn,
    string? DebitColumn,
    string? CreditColumn,
    string? NameColumn,
    string? CounterAccountColumn,
    string? PurposeColumn,
    string? ReferenceColumn,
    string? CurrencyColumn,
    string Encoding = "utf-8");
