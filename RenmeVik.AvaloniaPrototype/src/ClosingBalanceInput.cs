/*
 * Holds one account's closing balance and its evidence as editable strings, calling the callback
 * given at construction after either value really changes.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace RenmeVik.AvaloniaPrototype;

public sealed class ClosingBalanceInput
{
    private readonly Action changed;
    private string amount;
    private string evidence;

    public ClosingBalanceInput(Guid accountId, string account, Action changed)
    {
        this.changed = changed;
        AccountId = accountId;
        Account = account;
    }

    public Guid AccountId { get; }

    public string Account { get; }

    public string AmountLabel => "Bestand für " + Account;

    public string EvidenceLabel => "Nachweis für " + Account;

    public string Amount
    {
        get => amount;
        set
        {
            // Equal values return early, so reassigning the same text raises no callback; both
            // fields start null, so assigning null first is also ignored.
            if (amount == value)
            {
                return;
            }

            amount = value;
            changed();
        }
    }

    public string Evidence
    {
        get => evidence;
        set
        {
            if (evidence == value)
            {
                return;
            }

            evidence = value;
            changed();
        }
    }
}
