/*
 * Keeps customer and supplier master data as immutable versions. Each revision builds a new
 * BusinessPartner with the version raised by one, and Snapshot copies the current state into a
 * record that invoices hold. Account checks tie a partner's role to the account type its personal
 * account must have. VatIdentity normalizes an optional VAT ID and formats it as a labelled line.
 */
namespace RenmeVik.Domain.Partners;

public sealed record PartnerSnapshot(Guid PartnerId, Guid CompanyId, string Number,
    PartnerRole Role, int Version, PartnerProfile Profile, bool IsActive);

public sealed class BusinessPartner
{
    /// <summary>Aktives Personenkonto: Kunden sind Debitoren (Aktivkonto), Lieferanten Kreditoren (Passivkonto).</summary>
    public static Accounts.AccountType RequiredAccountType(PartnerRole role) => role switch
    {
        PartnerRole.Customer => Accounts.AccountType.Asset,
        PartnerRole.Supplier => Accounts.AccountType.Liability,
        _ => throw new DomainValidationException("Ungültige Rolle für das Personenkonto.")
    };
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public string Number { get; }
    public PartnerRole Role { get; }
    public PartnerProfile Profile { get; }
    public bool IsActive { get; }
    public int Version { get; }

    public BusinessPartner(Guid id, Guid companyId, string number, PartnerRole role,
        PartnerProfile profile, bool isActive = true, int version = 1)
    {
        if (id == Guid.Empty || companyId == Guid.Empty) throw new DomainValidationException("Kunde/Lieferant und Mandant benötigen gültige IDs.");
        if (!Enum.IsDefined(role)) throw new DomainValidationException("Bitte Kunde oder Lieferant auswählen.");
        // The number is trimmed and upper-cased before it is checked, so " ab-12 " is stored as
        // "AB-12". Null becomes empty and fails the length check.
        var n = number?.Trim().ToUpperInvariant() ?? "";
        if (n.Length is < 1 or > 20 || n.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new DomainValidationException("Die Nummer benötigt 1 bis 20 Buchstaben/Ziffern, Punkt, Unterstrich oder Bindestrich.");
        if (version < 1) throw new DomainValidationException("Ungültige Stammdatenversion.");
        ArgumentNullException.ThrowIfNull(profile);
        Id = id; CompanyId = companyId; Number = n; Role = role; Profile = profile; IsActive = isActive; Version = version;
    }

    public PartnerSnapshot Snapshot() => new(Id, CompanyId, Number, Role, Version, Profile, IsActive);
    public BusinessPartner Revise(PartnerProfile profile, bool active)
    {
        // Guards the increment below against overflow past int.MaxValue.
        if (Version == int.MaxValue) throw new DomainValidationException("Die Versionsgrenze ist erreicht.");
        // Id, company, number and role carry over unchanged, and the constructor validates the new
        // version again.
        return new(Id, CompanyId, Number, Role, profile, active, Version + 1);
    }

    /// <summary>Personenkonto muss aktiv und korrekter Kontoart desselben Mandanten sein.</summary>
    public void ValidateAccount(Accounts.Account account)
    {
        // The partner itself must be active before the account is looked at. The account must then
        // match the company, be active and have the type for the role, for example Asset for a
        // customer.
        if (!IsActive) throw new DomainValidationException("Für deaktivierte Kunden/Lieferanten kann kein Personenkonto zugeordnet werden.");
        if (account.CompanyId != CompanyId || !account.IsActive || account.Type != RequiredAccountType(Role))
            throw new DomainValidationException("Ein aktives Konto desselben Mandanten ist erforderlich: Debitor als Aktivkonto, Kreditor als Passivkonto.");
    }
}

public static class VatIdentity
{
    public static string? Normalize(string? value)
    {
        var v = value?.Trim();
        // Null, empty or whitespace-only input yields null, so no VAT ID is kept.
        if (string.IsNullOrEmpty(v)) return null;
        if (v.Length > 40 || v.Any(char.IsControl)) throw new DomainValidationException("USt-IdNr.: höchstens 40 Zeichen ohne Steuerzeichen eingeben oder leer lassen.");
        return v;
    }
    /// <summary>
    /// Gives no label when there is no value.
    /// </summary>
    public static string Line(string? value) => string.IsNullOrEmpty(value) ? "" : "USt-IdNr.: " + value;
}
