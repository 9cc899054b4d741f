namespace RenmeVik.Domain.Business;

/// <summary>The immutable receipt of a recorded closing request.</summary>
public sealed record ClosingReceipt(Guid Id, ClosingRequest Request, string SourceHash, string Actor, DateTimeOffset Timestamp);
