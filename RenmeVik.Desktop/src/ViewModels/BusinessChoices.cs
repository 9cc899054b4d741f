/*
 * Holds a labelled enum choice and a per-account pair of flags in which cash implies liquid; each
 * effective flag change invokes the supplied callback.
 */
using System.Security.Cryptography;
using RenmeVik.Desktop.Services;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Desktop.ViewModels;

public sealed record BusinessEnumChoice<T>(T Value, string Label);

public sealed class AccountFlag(Guid id, string label, bool liquid, bool cash, Action change) : ObservableObject
{
    private bool liquid = liquid;
    private bool cash = cash;

    public Guid Id { get; } = id;
    public string Label { get; } = label;

    public bool Liquid
    {
        get => liquid;
        set
        {
            if (!Set(ref liquid, value)) return;
            if (!value)
            {
                // Clearing liquid also clears cash, so cash is never true without liquid.
                Cash = false;
            }

            change();
        }
    }

    public bool Cash
    {
        get => cash;
        set
        {
            if (!Set(ref cash, value)) return;
            if (value)
            {
                // Setting cash forces liquid on, so change may run twice, once per flag.
                Liquid = true;
            }

            change();
        }
    }
}
