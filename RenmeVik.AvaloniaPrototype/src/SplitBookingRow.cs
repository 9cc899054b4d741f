/*
 * Holds one editable split-booking row, an account picked from a fixed list plus debit and credit
 * kept as text, and raises change notifications for binding through one shared setter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// Record equality compares Id and Label by value, so a new instance with the same values counts as
/// unchanged.
/// </summary>
internal sealed record SplitAccountChoice(Guid Id, string Label);

internal sealed class SplitBookingRow : INotifyPropertyChanged
{
    /// <summary>
    /// Assigned only in the constructor; Accounts exposes it read-only.
    /// </summary>
    private IReadOnlyList<SplitAccountChoice> accounts;
    private SplitAccountChoice selected;
    private string debitText;
    private string creditText;

    public SplitBookingRow(
        IReadOnlyList<SplitAccountChoice> accounts,
        SplitAccountChoice account,
        string debit,
        string credit)
    {
        this.accounts = accounts;
        selected = account;
        debitText = debit;
        creditText = credit;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<SplitAccountChoice> Accounts => accounts;

    public SplitAccountChoice Account
    {
        get => selected;
        set => Set(ref selected, value);
    }

    public string Debit
    {
        get => debitText;
        set => Set(ref debitText, value);
    }

    public string Credit
    {
        get => creditText;
        set => Set(ref creditText, value);
    }

    private void Set<T>(ref T target, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values return early, so re-assigning the same text raises no event.
        if (EqualityComparer<T>.Default.Equals(target, value))
        {
            return;
        }

        target = value;
        // The name comes from CallerMemberName, such as "Debit" when called from that setter.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
