using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Dunning;

/// <summary>The template of one dunning grade (1..3).</summary>
public sealed record DunningTemplate(int Stage, string Title, string Body, int MinimumOverdueDays);

/// <summary>
/// A company's dunning settings: sender data, payment instructions, templates for grades 1..3,
/// a note and an optional tax number.
/// </summary>
public sealed record DunningSettings(
    string Sender,
    string Address,
    string Contact,
    string PaymentInstructions,
    IReadOnlyList<DunningTemplate> Templates,
    string Note,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? VatId = null);

/// <summary>
/// A dunning block on company or invoice level, with or without an end date.
/// </summary>
public sealed record DunningBlock(
    Guid PartnerId,
    Guid? InvoiceId,
    bool Blocked,
    DateOnly? Until,
    string Note);
