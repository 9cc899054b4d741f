/*
 * Pairs one DATEV account with an editable target string; assigning a different Target stores it
 * and invokes the owner's callback so it can react to the edit.
 */
using System;
using RenmeVik.Domain.Datev;

namespace RenmeVik.AvaloniaPrototype;

public sealed class DatevMappingInput
{
    private readonly Action changed;
    private string target;

    public DatevMappingInput(DatevAccount account, string target, Action changed)
    {
        this.changed = changed;
        this.target = target;
        Account = account;
    }

    public DatevAccount Account { get; }
    /// <summary>
    /// For example, a non-personal account 1200 named Bank reads "1200 · Bank · Sachkonto".
    /// </summary>
    public string Description => $"{Account.Number} · {Account.Name} · {(Account.Personal ? "Personenkonto" : "Sachkonto")}";
    public string AccessibleName => "Zielkonto für " + Account.Number;

    public string Target
    {
        get => target;
        set
        {
            // Equal values return early, so the callback fires only on real changes.
            if (target == value)
                return;
            target = value;
            changed();
        }
    }
}
