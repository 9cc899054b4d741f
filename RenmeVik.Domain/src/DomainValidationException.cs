namespace RenmeVik.Domain;

/// <summary>A business rule of the ledger was broken; the message is shown to the user as it is.</summary>
public sealed class DomainValidationException(string message) : Exception(message);
