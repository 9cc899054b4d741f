/*
 * Pairs an account with its optional selection and derives display label and status strings from
 * them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Threading;
using RenmeVik.Application.Configuration;
using RenmeVik.Domain.Accounts;

namespace RenmeVik.AvaloniaPrototype;

internal sealed record StandardChartItem(Skr03Account Account, Skr03Selection? Choice)
{
    /// <summary>
    /// An empty account name falls back to the selection's own name, then to "Freie Nummer".
    /// </summary>
    public string AccountLabel => Account.Number + " · " + (Account.Name.Length > 0 ? Account.Name : Choice?.OwnName ?? "Freie Nummer");
    /// <summary>
    /// Reserved outranks any typed selection; with neither, the account's page number is shown.
    /// </summary>
    public string Status => Account.Reserved
        ? "Reserviert"
        : Choice?.Type is { } type
            ? "Ausgewählt · " + AccountTypeChoice.LabelFor(type)
            : $"Seite {Account.Page}";
}
