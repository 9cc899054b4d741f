namespace RenmeVik.Domain.Dunning;

/// <summary>
/// User request for a reminder or a formal dunning action.
/// </summary>
public sealed record DunningRequest(
    Guid Id,
    Guid InvoiceId,
    int Stage,
    DateOnly Date,
    DateOnly Deadline,
    string Note);
