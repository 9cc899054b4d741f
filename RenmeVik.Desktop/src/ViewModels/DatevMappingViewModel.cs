/*
 * Wraps one DATEV account for a mapping list. It shows its number, name and a
 * person-or-ledger-account label, and holds an editable Target that starts empty and raises change
 * notifications.
 */
using RenmeVik.Domain.Datev;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DatevMappingViewModel : ObservableObject
{
    private string target;

    public DatevMappingViewModel(DatevAccount account)
    {
        Account = account;
        target = "";
    }

    public DatevAccount Account { get; }
    public string Number => Account.Number;
    public string Name => Account.Name;
    public string Kind => Account.Personal ? "Personenkonto" : "Sachkonto";

    public string Target
    {
        get => target;
        set => Set(ref target, value);
    }
}
