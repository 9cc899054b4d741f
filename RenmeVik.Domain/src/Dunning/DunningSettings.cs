using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenmeVik.Domain.Dunning;

/// <summary>Egy felszólítási grade (1..3) sablonja.</summary>
public sealed record DunningTemplate(int Stage, string Title, string Body, int MinimumOverdueDays);

/// <summary>
/// A cég felszólítási beállítása: feladó-adatok, fizetési instrukciók, 1..3 grade-
/// sablon, megjegyzés és opcionális adószám.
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
/// Felszólítás-tiltás: cég- vagy számla-szinten; lejárattal vagy anélkül.
/// </summary>
public sealed record DunningBlock(
    Guid PartnerId,
    Guid? InvoiceId,
    bool Blocked,
    DateOnly? Until,
    string Note);
