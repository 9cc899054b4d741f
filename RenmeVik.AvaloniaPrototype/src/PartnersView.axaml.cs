/*
 * Avalonia user control that lists a company's business partners, filters them by role and free
 * text, and edits their master data, personal account link and change history. The host wires
 * callbacks with SetActions and a database/company pair with SetWorkspace. ActivateAsync then
 * loads a PartnerCatalog through Task.Run, and ApplyFilter rebuilds the rows from it. Selecting a
 * row fills the editor through ShowEditor. Save and the account handlers write through
 * PartnerService inside the host's run wrapper, then re-filter and reselect the affected partner
 * by id. SetWorkspace resets the shared service, company and catalog fields together.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Partners;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class PartnersView : UserControl
{
    LocalLedgerDatabase? database;
    CompanyInfo? company;
    PartnerService? service;
    PartnerCatalog? catalog;
    /// <summary>
    /// Wrapper from the host; Reload, Save and both account handlers pass their work through it.
    /// </summary>
    Func<Func<Task>, Task>? run;
    Func<Task>? refreshWorkspace;
    Action<string>? report;
    /// <summary>
    /// ShowEditor looks up its choice with Single, so each PartnerRole it can ask for must appear
    /// here exactly once.
    /// </summary>
    static readonly FormChoice<PartnerRole>[] Roles =
        [
            new(PartnerRole.Customer, "Kunde / Debitor"),
            new(PartnerRole.Supplier, "Lieferant / Kreditor")
        ];

    /// <summary>
    /// Null when Rows is not yet created, nothing is selected, or the selected item is not a
    /// PartnerRow.
    /// </summary>
    BusinessPartner? Selected => (Rows?.SelectedItem as PartnerRow)?.Partner;

    public PartnersView()
    {
        InitializeComponent();
        Role.ItemsSource = Roles;
        // The null "Alle" choice tells ApplyFilter to apply no role restriction.
        RoleFilter.ItemsSource = new FormChoice<PartnerRole?>[]
        {
            new(null, "Alle"),
            new(PartnerRole.Customer, "Kunden"),
            new(PartnerRole.Supplier, "Lieferanten")
        };
        RoleFilter.SelectedIndex = 0;
    }

    internal void SetActions(Func<Func<Task>, Task> run,
        Func<Task> refreshWorkspace, Action<string> report)
        => (this.run, this.refreshWorkspace, this.report)
            = (run, refreshWorkspace, report);

    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase,
        CompanyInfo? selectedCompany)
    {
        // Skips the reset for the same database instance and the same company id, which also holds
        // when both companies are null, so the current search, filter and selection survive a
        // repeated call.
        if (ReferenceEquals(database, selectedDatabase) &&
            company?.Id == selectedCompany?.Id)
            return;
        database = selectedDatabase;
        company = selectedCompany;
        // With no database the service stays null, and ActivateAsync, Save and LinkAccountAsync
        // then return early.
        service = database is null ? null : new(new SqlitePartnerStore(
            database, "SelbenixDesk Avalonia"));
        // Clears the previous company's data, so the list stays empty until ActivateAsync loads
        // again.
        catalog = null;
        SearchInput.Text = null;
        RoleFilter.SelectedIndex = 0;
        Rows.ItemsSource = null;
        CompanyLabel.Text = company?.Name;
        NoCompany.IsVisible = company is null;
        WorkspacePane.IsVisible = company is not null;
        WorkspacePane.Offset = default;
        Editor.IsVisible = AccountPane.IsVisible = HistoryPane.IsVisible = false;
    }

    internal async Task ActivateAsync()
    {
        // Copies the fields first, so the load uses the service and company that were current when
        // the call began.
        var current = service;
        var selected = company;
        if (current is null || selected is null) return;
        // Taken before the load so that ApplyFilter can reselect the same partner in the new rows.
        var id = Selected?.Id;
        catalog = await Task.Run(() => current.LoadAsync(selected.Id));
        ApplyFilter(id);
    }
    async void Reload(object? sender, RoutedEventArgs e)
        => await run!(ActivateAsync);
    void Create(object? sender, RoutedEventArgs e)
    {
        // Clearing the selection can make SelectPartner hide the panes, so ShowEditor runs after
        // it to show the empty editor.
        Rows.SelectedItem = null;
        ShowEditor(null);
        Number.Focus();
        Heading.BringIntoView();
    }
    async void Save(object? sender, RoutedEventArgs e) => await run!(async () =>
    {
        var current = service;
        var selected = company;
        if (current is null || selected is null) return;
        // Empty boxes become empty strings, except VatId, which is passed as it is.
        var profile = new PartnerProfile(NameInput.Text ?? "",
            Contact.Text ?? "", Street.Text ?? "", PostalCode.Text ?? "",
            City.Text ?? "", Country.Text ?? "", Email.Text ?? "",
            Phone.Text ?? "", VatId.Text);
        Guid id;
        if (Selected is { } partner)
        {
            id = partner.Id;
            var isActive = PartnerActive.IsChecked == true;
            // Writes only when the profile compares unequal or the active flag changed, passing
            // the partner's Version along.
            if (profile != partner.Profile || isActive != partner.IsActive)
                await Task.Run(() => current.UpdateAsync(selected.Id,
                    partner.Id, partner.Version, profile, isActive));
        }
        else
        {
            // Without a role choice this throws instead of creating.
            var role = (Role.SelectedItem as FormChoice<PartnerRole>
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte Kunde oder Lieferant auswählen.")).Value;
            var number = Number.Text ?? "";
            id = await Task.Run(() => current.CreateAsync(
                selected.Id, number, role, profile));
            // Resets search and role filter so that ApplyFilter can find and select the new
            // partner.
            SearchInput.Text = null;
            RoleFilter.SelectedIndex = 0;
        }
        // Reloads the whole catalog, so both the edited and the newly created partner are selected
        // by id.
        catalog = await Task.Run(() => current.LoadAsync(selected.Id));
        ApplyFilter(id);
        report!("Stammdaten gespeichert.");
    });
    async void CreateAccount(object? sender, RoutedEventArgs e)
        => await LinkAccountAsync(true);
    async void AssignAccount(object? sender, RoutedEventArgs e)
        => await LinkAccountAsync(false);
    Task LinkAccountAsync(bool create) => run!(async () =>
    {
        var current = service;
        var partner = Selected;
        // The != false test also returns when catalog is null, because null?.Any yields null; it
        // likewise stops when the partner is inactive or already has a linked personal account.
        if (current is null || partner is null || !partner.IsActive ||
            catalog?.PersonalAccounts.Any(account =>
                account.PartnerId == partner.Id) != false) return;
        if (create)
        {
            var number = AccountNumber.Text ?? "";
            var name = AccountName.Text ?? "";
            await Task.Run(() => current.CreateAccountAsync(partner.CompanyId,
                partner.Id, partner.Version, number, name));
        }
        else
        {
            var account = (ExistingAccount.SelectedItem as FormChoice<Guid>
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte ein Personenkonto auswählen.")).Value;
            await Task.Run(() => current.AssignAccountAsync(partner.CompanyId,
                partner.Id, partner.Version, account));
        }
        // Uses the host's refresh instead of its own LoadAsync, then reselects the partner by id.
        await refreshWorkspace!();
        ApplyFilter(partner.Id);
        report!("Personenkonto zugeordnet.");
    });
    void FilterText(object? sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Id);
    void FilterRole(object? sender, SelectionChangedEventArgs e) => ApplyFilter(Selected?.Id);
    void ApplyFilter(Guid? id)
    {
        // Returns early when any of these controls is not set yet.
        if (Rows is null || SearchInput is null || RoleFilter is null) return;
        var role = (RoleFilter.SelectedItem as FormChoice<PartnerRole?>)?.Value;
        var search = SearchInput.Text?.Trim() ?? "";
        // Case-insensitive substring match on five fields; for example "berl" matches City
        // "Berlin", and an empty search matches every partner in the chosen role. With no catalog
        // the result is an empty array.
        var rows = catalog?.Partners.Where(partner =>
            (role is null || partner.Role == role) &&
            new[] { partner.Number, partner.Profile.Name, partner.Profile.Contact,
                    partner.Profile.City, partner.Profile.Email }.Any(value =>
                value.Contains(search, StringComparison.CurrentCultureIgnoreCase))).Select(partner =>
            new PartnerRow(partner)).ToArray() ?? [];
        Rows.ItemsSource = rows;
        // Prefers the row with the given id and falls back to the first row, or null when the list
        // is empty.
        Rows.SelectedItem = rows.FirstOrDefault(row => row.Partner.Id == id) ?? rows.FirstOrDefault();
    }
    void SelectPartner(object? sender, SelectionChangedEventArgs e)
    {
        if (Editor is null) return;
        // Hides all panes when nothing is selected.
        Editor.IsVisible = AccountPane.IsVisible = HistoryPane.IsVisible = Selected is not null;
        if (Selected is { } partner) ShowEditor(partner);
    }
    void ShowEditor(BusinessPartner? partner)
    {
        Editor.IsVisible = true;
        // A new partner gets an editable number and role, while the active box stays checked and
        // disabled; an existing partner has its number and role locked.
        AccountPane.IsVisible = HistoryPane.IsVisible = partner is not null;
        Heading.Text = partner is null ? "Neuer Kunde oder Lieferant"
            : $"{partner.Number} · Version {partner.Version}";
        Number.Text = partner?.Number;
        Number.IsReadOnly = partner is not null;
        Role.SelectedItem = Roles.Single(item => item.Value == (partner?.Role ?? PartnerRole.Customer));
        PartnerActive.IsEnabled = partner is not null;
        Role.IsEnabled = partner is null;
        PartnerActive.IsChecked = partner?.IsActive ?? true;
        NameInput.Text = partner?.Profile.Name;
        Contact.Text = partner?.Profile.Contact;
        Street.Text = partner?.Profile.Street;
        PostalCode.Text = partner?.Profile.PostalCode;
        City.Text = partner?.Profile.City;
        Country.Text = partner?.Profile.Country;
        Email.Text = partner?.Profile.Email;
        Phone.Text = partner?.Profile.Phone;
        VatId.Text = partner?.Profile.VatId;
        if (partner is null) return;
        // SingleOrDefault throws if more than one personal account points to this partner.
        var account = catalog?.PersonalAccounts.SingleOrDefault(item =>
            item.PartnerId == partner.Id);
        AccountText.Text = account is null ? "Personenkonto noch nicht zugeordnet."
            : $"{account.Number} · {account.Name} · {(account.IsActive ? "Aktiv" : "Inaktiv")}";
        // Matches the guard in LinkAccountAsync: only active partners without an account can link
        // one.
        AccountActions.IsEnabled = partner.IsActive && account is null;
        AccountNumber.Text = null;
        AccountName.Text = partner.Profile.Name;
        // Offers only available accounts whose Type equals the one RequiredAccountType returns for
        // the partner's role.
        ExistingAccount.ItemsSource = catalog?.AvailableAccounts.Where(item =>
            item.Type == BusinessPartner.RequiredAccountType(partner.Role))
            .Select(item => new FormChoice<Guid>(item.Id,
                item.Number + " · " + item.Name)).ToArray()
            ?? Array.Empty<FormChoice<Guid>>();
        // Keeps this partner's entries in reverse catalog order and preselects the first of them.
        var data = catalog?.History.Where(item =>
            item.PartnerId == partner.Id).Reverse().Select(item =>
            new PartnerHistoryRow(item)).ToArray()
            ?? Array.Empty<PartnerHistoryRow>();
        History.ItemsSource = data;
        History.SelectedIndex = data.Length == 0 ? -1 : 0;
    }
    void SelectHistory(object? sender, SelectionChangedEventArgs e)
    {
        if (HistoryText is null) return;
        // Shows the action text followed by the Before and After snapshots.
        HistoryText.Text = (History.SelectedItem as PartnerHistoryRow) is { } row
            ? $"{row.Action}\n\nVorher\n{Describe(row.Entry.Before)}\n\nNachher\n{Describe(row.Entry.After)}" : null;
    }

    static string Describe(PartnerSnapshot? snapshot)
    {
        // A missing snapshot prints as a single dash.
        if (snapshot is null) return "–";
        var profile = snapshot.Profile;
        // Blank lines are dropped, and postal code and city are trimmed together; for example,
        // PostalCode "" and City "Köln" give the line "Köln".
        return string.Join("\n", new[]
            {
                $"{(snapshot.Role == PartnerRole.Customer ? "Kunde" : "Lieferant")} · {(snapshot.IsActive ? "Aktiv" : "Inaktiv")} · Version {snapshot.Version}",
                profile.Name, profile.Contact, profile.Street,
                (profile.PostalCode + " " + profile.City).Trim(), profile.Country,
                profile.Email, profile.Phone, VatIdentity.Line(profile.VatId)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }
}
