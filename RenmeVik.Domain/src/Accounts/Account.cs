/*
 * Defines a ledger account whose constructor throws DomainValidationException for empty IDs, a
 * blank or over-long number, a blank name or an undefined type, then stores the trimmed number and
 * name.
 */
namespace RenmeVik.Domain.Accounts;
public enum AccountType{Asset,Liability,Equity,Revenue,Expense}
public sealed class Account
{
    public Guid Id{get;}
    public Guid CompanyId{get;}
    public string Number{get;}
    public string Name{get;}
    public AccountType Type{get;}
    public bool IsActive{get;}
    public Account(Guid id,Guid companyId,string number,string name,AccountType type,bool isActive=true)
    {
        if(id==Guid.Empty||companyId==Guid.Empty)throw new DomainValidationException("Konto und Mandant benötigen eine gültige ID.");
        // The 20-character limit is checked before trimming, so surrounding spaces count toward it
        // even though the stored number is trimmed.
        if(string.IsNullOrWhiteSpace(number)||number.Length>20)throw new DomainValidationException("Ungültige Kontonummer.");
        if(string.IsNullOrWhiteSpace(name))throw new DomainValidationException("Ein Konto benötigt eine Bezeichnung.");
        if(!Enum.IsDefined(type))throw new DomainValidationException("Ungültiger Kontotyp.");
        Id=id;CompanyId=companyId;Number=number.Trim();Name=name.Trim();Type=type;IsActive=isActive;
    }
}
