/*
 * Backs booking-line and closing-balance rows with change-notifying properties; a booking line
 * filters account choices by a query and validates money text, and a closing-balance row reports
 * edits to its owner's callback.
 */
using System.Runtime.CompilerServices;
using RenmeVik.Domain;

namespace RenmeVik.Desktop.ViewModels;

public sealed class BookingLineViewModel : ObservableObject
{
    private IReadOnlyList<AccountChoice> accounts = Array.Empty<AccountChoice>();
    private AccountChoice? selectedAccount;
    private string query = "";
    private string debit = "";
    private string credit = "";

    /// <summary>
    /// A changed query drops a selection that is no longer among the matches.
    /// </summary>
    public string Query { get => query; set { if (Set(ref query, value)) { if (SelectedAccount != null && !Matches.Contains(SelectedAccount)) SelectedAccount = null; Changed(nameof(Matches)); } } }
    public string Debit { get => debit; set => Set(ref debit, value); }
    public string Credit { get => credit; set => Set(ref credit, value); }
    public AccountChoice? SelectedAccount { get => selectedAccount; set => Set(ref selectedAccount, value); }
    /// <summary>
    /// Recomputed on each read; an empty query matches every label.
    /// </summary>
    public IReadOnlyList<AccountChoice> Matches => accounts.Where(x => x.Label.Contains(Query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
    public bool HasContent => SelectedAccount != null || Query.Length > 0 || Debit.Length > 0 || Credit.Length > 0;
    public void SetAccounts(IReadOnlyList<AccountChoice> choices)
    {
        // Read before replacing the list so the same account is reselected; SingleOrDefault throws
        // if the new choices share that id.
        var id = SelectedAccount?.Account.Id;
        accounts = choices;
        Changed(nameof(Matches));
        SelectedAccount = choices.SingleOrDefault(x => x.Account.Id == id);
    }

    /// <summary>
    /// Blank text passes as zero; otherwise the trimmed text needs an optional minus, 1 to 17
    /// digits and up to two decimals after a comma, so "-12,5" gives -12.5 and "1.000" fails.
    /// </summary>
    public static bool TryMoney(string text, out decimal amount) => (amount = 0m) == 0m && (text=text.Trim()).Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(text, "^-?[0-9]{1,17}(,[0-9]{1,2})?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) && decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out amount);
}

public sealed class ClosingBalanceEditor(Guid id, string label, decimal expected, Action changed) : ObservableObject
{
    private string actual = "";
    private string evidence = "";
    public Guid Id { get; } = id;
    public string Label { get; } = label;
    public decimal Expected { get; } = expected;
    /// <summary>
    /// Runs the callback only when Set reports a change.
    /// </summary>
    public string Actual { get => actual; set { if (Set(ref actual, value)) changed(); } }
    public string Evidence { get => evidence; set { if (Set(ref evidence, value)) changed(); } }
}
