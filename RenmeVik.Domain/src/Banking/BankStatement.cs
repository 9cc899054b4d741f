/*
 * Validates parsed bank statements and their movements before any movement is taken over.
 * BankStatement.Validate checks the statement-level fields, runs BankMovement.Validate on each
 * movement, then requires distinct references and, when balances are given, that they agree with
 * the movement sum. The first failing rule throws DomainValidationException.
 */
namespace RenmeVik.Domain.Banking;
public sealed record BankMovement(string Reference, DateOnly BookingDate, DateOnly ValueDate, decimal Amount, string Name, string CounterAccount, string Purpose, string EndToEnd, bool Reversal)
{
    public void Validate()
    {
        // Amount is checked by absolute value, so debits and credits pass the same rule; the
        // literal reference NOTPROVIDED is rejected in any letter case.
        BankRules.Text(Reference,140,true); BankRules.Money(Math.Abs(Amount)); if(BookingDate==default||ValueDate==default||Reference.Equals("NOTPROVIDED",StringComparison.OrdinalIgnoreCase)) throw new DomainValidationException("Gebuchter Umsatz benötigt Datum, Valuta und eine eindeutige echte Bankreferenz.");
        foreach(var t in new[]{Name,CounterAccount,Purpose,EndToEnd}) BankRules.Text(t,4000,false);
    }
}
public sealed record BankStatement(string Format,string ExternalAccount,string StatementId,decimal? Opening,decimal? Closing,IReadOnlyList<BankMovement> Movements)
{
    public void Validate()
    {
        // References are compared ordinally, so "ABC" and "abc" count as distinct; one duplicate
        // rejects the whole file.
        if(Format is not ("RenmeVik-CSV-1" or "RenmeVik-CSV-Mapped-1" or "camt.053.001.08-LD1")) throw new DomainValidationException("Bankformat nicht unterstützt."); BankRules.Text(ExternalAccount,100,true); BankRules.Text(StatementId,140,false); if(Movements.Count is <1 or >10000) throw new DomainValidationException("1 bis 10.000 Umsätze je Datei erforderlich."); foreach(var m in Movements) m.Validate(); if(Movements.Select(x=>x.Reference).Distinct(StringComparer.Ordinal).Count()!=Movements.Count) throw new DomainValidationException("Mehrdeutige Bankreferenz innerhalb der Datei. Keine Umsätze werden übernommen.");
        // Balances must come as a pair: only one of them present is rejected.
        if(Opening.HasValue!=Closing.HasValue) throw new DomainValidationException("Auszugssalden und Umsatzsumme sind widersprüchlich.");
        // Each balance must have at most two decimal places and stay within a fixed magnitude.
        // Then, for example, opening 100.00 and closing 80.00 pass only if the movements sum to
        // -20.00, such as -50.00 and +30.00.
        if(Opening is not null&&Closing is not null){foreach(var v in new[]{Opening.Value,Closing.Value})if(decimal.Round(v,2)!=v||Math.Abs(v)>92233720368547758.07m)throw new DomainValidationException("Auszugssalden und Umsatzsumme sind widersprüchlich."); if(Closing-Opening!=Movements.Sum(x=>x.Amount))throw new DomainValidationException("Auszugssalden und Umsatzsumme sind widersprüchlich.");}
    }
}
