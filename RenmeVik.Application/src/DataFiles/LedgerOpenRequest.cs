namespace RenmeVik.Application.DataFiles;

/// <summary>Verschlüsselt neu anlegen, am gemerkten Schlüssel öffnen oder mit einer Schlüsseldatei öffnen.</summary>
public sealed record LedgerOpenRequest(
    LedgerOpenMode Mode, string LedgerPath, string? KeyFilePath,
    bool RememberKey = false, string? LegacyPath = null, bool Encrypt = true);
