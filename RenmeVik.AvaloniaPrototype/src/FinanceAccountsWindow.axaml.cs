/*
 * Lets the user mark which active asset accounts count as liquid or as cash, and saves those
 * choices as finance settings. Accounts that serve as partners' personal accounts are left out.
 * The constructor builds one row object per eligible account, pre-checked from the current
 * settings, and binds the array to the list. Save reads the flags back from that same array.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Business;
using RenmeVik.Domain.Business;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// Wraps one account as a list row; only the two flags are settable, and they are read back on
/// save.
/// </summary>
public sealed class FinanceAccountInput
{
    private readonly RenmeVik.Domain.Accounts.Account _account;

    public FinanceAccountInput(RenmeVik.Domain.Accounts.Account account, bool liquid, bool cash)
    {
        _account = account;
        Liquid = liquid;
        Cash = cash;
    }

    public System.Guid Id => _account.Id;

    public string Description => _account.Number + " · " + _account.Name;

    public string LiquidLabel => "Konto " + _account.Number + " als liquides Konto verwenden";

    public string CashLabel => "Konto " + _account.Number + " als Kasse verwenden";

    public bool Liquid { get; set; }

    public bool Cash { get; set; }
}

public partial class FinanceAccountsWindow : LedgerOperationWindow
{
    private BusinessService? _service;
    private BusinessCatalog? _catalog;
    private FinanceAccountInput[] _accounts = System.Array.Empty<FinanceAccountInput>();

    public FinanceAccountsWindow()
    {
        InitializeComponent();
    }

    internal FinanceAccountsWindow(BusinessService service, BusinessCatalog catalog)
        : this()
    {
        _service = service;
        _catalog = catalog;
        var settings = catalog.Finance;
        // Ids of partners' personal accounts, held in a set so each Contains check while filtering
        // is cheap.
        var personal = catalog.Invoices.Partners.PersonalAccounts.Select(account => account.AccountId).ToHashSet();
        // Ordinal ordering compares number strings character by character, so "1000" sorts before
        // "200".
        _accounts = catalog.Invoices.Accounts
            .Where(account => account.IsActive && account.Type == RenmeVik.Domain.Accounts.AccountType.Asset && !personal.Contains(account.Id))
            .OrderBy(account => account.Number, System.StringComparer.Ordinal)
            .Select(account => new FinanceAccountInput(
                account,
                settings.LiquidAccounts.Contains(account.Id),
                settings.CashAccounts.Contains(account.Id)))
            .ToArray();
        Accounts.ItemsSource = _accounts;
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        // Both fields are set only by the internal constructor; the parameterless one leaves them
        // null and Save does nothing.
        if (_service is not { } service || _catalog is not { } catalog)
        {
            return;
        }

        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            // An account marked as cash is saved as liquid even if its liquid flag is off, so cash
            // ids are always a subset of liquid ids.
            var liquid = _accounts.Where(account => account.Liquid || account.Cash).Select(account => account.Id).ToArray();
            var cash = _accounts.Where(account => account.Cash).Select(account => account.Id).ToArray();
            var settings = new FinanceSettings(liquid, cash);
            // The save runs on a thread-pool thread rather than the UI thread.
            await System.Threading.Tasks.Task.Run(() => service.SaveAsync(catalog, catalog.CompanyId, "finance", settings));
            return true;
        });
    }

    /// <summary>
    /// Closes without saving, so unsaved flag changes are discarded.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
