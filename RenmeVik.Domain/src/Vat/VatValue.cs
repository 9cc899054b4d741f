/*
 * Immutable VAT result line by code and label, where booked tax and difference may be null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Vat;

public sealed record VatValue(
    string Code,
    string Label,
    decimal SourceAmount,
    decimal DeclaredAmount,
    decimal Tax,
    decimal? BookedTax,
    decimal? Difference);
