/*
 * Edits the customers and suppliers of one company. A catalog loaded from PartnerService is
 * filtered by role and search text into Partners, and the chosen partner is copied into editable
 * fields. Those fields are saved, or used to link a personal account, through the injected run
 * delegate. The filling flag mutes change tracking and selection handling while Fill and Filter
 * rewrite fields and collections. Selecting, searching, filtering and starting a new partner first
 * ask ConfirmDiscard. Every write reloads the catalog through ReloadAfterWriteAsync, and account
 * links also call refreshAccounts.
 */
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Partners;
using RenmeVik.Desktop.Services;
using System.Collections.ObjectModel;
using System.Linq;

namespace RenmeVik.Desktop.ViewModels;

public sealed class PartnersViewModel : ObservableObject
{
    private readonly PartnerService service;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Receives the work and a status text; command-driven loads and all writes go through it.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private readonly Func<Task> refreshAccounts;
    private CompanyInfo? company;
    /// <summary>
    /// Empty catalog with four empty collections; the same shape is restored on company change and
    /// after a failed load.
    /// </summary>
    private PartnerCatalog catalog = new([], [], [], []);
    private BusinessPartner? selected;
    private Account? selectedAccount;
    private PartnerHistoryInfo? selectedHistory;
    private string search = "";
    /// <summary>
    /// True while Fill or Filter rewrites state. HasProfileChanges then reports false, and
    /// SelectedPartner ignores selection pushed by the rebuilt list.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Zero means all roles. Any other value is compared with the partner's role cast to int, so
    /// the RoleFilters index is matched against the enum's numeric value.
    /// </summary>
    private int roleFilter;
    private string number = "", name = "", contact = "", street = "", postalCode = "", city = "", country = "", email = "", phone = "", vatId = "", info = "", accountNumber = "", accountName = "";
    private PartnerRole role = PartnerRole.Customer;
    private bool active = true;

    public ObservableCollection<BusinessPartner> Partners { get; } = [];
    public ObservableCollection<Account> AvailableAccounts { get; } = [];
    public ObservableCollection<PartnerHistoryInfo> History { get; } = [];
    public IReadOnlyList<PartnerRoleChoice> Roles { get; } = [new(PartnerRole.Customer, "Kunde / Debitor"), new(PartnerRole.Supplier, "Lieferant / Kreditor")];
    public IReadOnlyList<string> RoleFilters { get; } = ["Alle", "Kunden", "Lieferanten"];

    public PartnersViewModel(PartnerService service, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready, Func<Task> refreshAccounts)
    {
        this.service = service; this.interaction = interaction; this.run = run; this.ready = ready; this.refreshAccounts = refreshAccounts;
        // Fill(null) clears the form for a new partner, but only after unsaved edits are confirmed
        // discarded.
        NewCommand = new(() => { if (ConfirmDiscard()) Fill(null); return Task.CompletedTask; }, Enabled);
        LoadCommand = new(() => ConfirmDiscard() ? run(LoadAsync, "Kunden/Lieferanten geladen.") : Task.CompletedTask, Enabled);
        // Saving needs a real profile difference and an empty Validation text, so an unchanged or
        // invalid form cannot be saved.
        SaveCommand = new(SaveAsync, () => Enabled() && HasProfileChanges && Validation.Length == 0);
        // Both inputs must be non-blank after trimming; whitespace alone leaves the command
        // disabled.
        CreateAccountCommand = new(() => LinkAsync(true), () => CanLink && AccountNumber.Trim().Length > 0 && AccountName.Trim().Length > 0);
        AssignAccountCommand = new(() => LinkAsync(false), () => CanLink && SelectedAccount is not null);
    }

    private bool Enabled() => service is not null && company is not null && ready();
    private bool CanLink => Enabled() && CanManageAccounts;
    /// <summary>
    /// Accounts can only be linked to an existing active partner that has no unsaved profile edits
    /// and no personal account yet.
    /// </summary>
    public bool CanManageAccounts => selected is { IsActive: true } && !HasProfileChanges && PersonalAccount is null;
    public UiCommand NewCommand { get; }
    public UiCommand LoadCommand { get; }
    public UiCommand SaveCommand { get; }
    public UiCommand CreateAccountCommand { get; }
    public UiCommand AssignAccountCommand { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant ausgewählt";
    public string Info { get => info; private set => Set(ref info, value); }
    public bool IsNew => selected is null;

    public BusinessPartner? SelectedPartner
    {
        get => selected;
        set
        {
            // Changes made while filling, and reselecting the same id, are ignored.
            if (!filling && value?.Id != selected?.Id)
            {
                // If the view is not ready or the user keeps the edits, the notification makes the
                // bound list fall back to the current selection.
                if (ready() && ConfirmDiscard()) Fill(value);
                else Changed(nameof(SelectedPartner));
            }
        }
    }

    /// <summary>
    /// A declined prompt only re-raises Search so the text box reverts. Changed("") refreshes every
    /// binding after refiltering.
    /// </summary>
    public string Search { get => search; set { if (value == search) return; if (!ConfirmDiscard()) { Changed(nameof(Search)); return; } search = value; Filter(); Changed(""); } }
    public int RoleFilter { get => roleFilter; set { if (value == roleFilter) return; if (!ConfirmDiscard()) { Changed(nameof(RoleFilter)); return; } roleFilter = value; Filter(); Changed(""); } }
    public string Number { get => number; set => Set(ref number, value); }
    public PartnerRole Role { get => role; set => Set(ref role, value); }
    public string Name { get => name; set => Set(ref name, value); }
    public string Contact { get => contact; set => Set(ref contact, value); }
    public string Street { get => street; set => Set(ref street, value); }
    public string PostalCode { get => postalCode; set => Set(ref postalCode, value); }
    public string City { get => city; set => Set(ref city, value); }
    public string Country { get => country; set => Set(ref country, value); }
    public string Email { get => email; set => Set(ref email, value); }
    public string Phone { get => phone; set => Set(ref phone, value); }
    public string VatId { get => vatId; set => Set(ref vatId, value); }
    public bool Active { get => active; set => Set(ref active, value); }
    private PartnerProfile Profile() => new(Name, Contact, Street, PostalCode, City, Country, Email, Phone, VatId);

    /// <summary>
    /// Pending account number or name input also counts, so typing in the account fields triggers
    /// the discard prompt too.
    /// </summary>
    public bool HasChanges => HasProfileChanges || AccountNumber.Length > 0 || AccountName.Length > 0;
    public bool HasProfileChanges
    {
        get
        {
            if (filling) return false;
            // For a new partner, any non-empty field or a cleared Active box counts as a change.
            if (selected is null) return new[] { Number, Name, Contact, Street, PostalCode, City, Country, Email, Phone, VatId }.Any(x => x.Length > 0) || !Active;
            // Building the profile can throw DomainValidationException; invalid input is therefore
            // treated as a change.
            try { return Profile() != selected.Profile || Active != selected.IsActive || Number != selected.Number || Role != selected.Role; }
            catch (DomainValidationException) { return true; }
        }
    }

    public string Validation
    {
        get
        {
            if (company is null) return "Bitte einen Mandanten auswählen.";
            try
            {
                // A throwaway partner (version 1, active) runs the domain checks; an exception's
                // message becomes the validation text.
                _ = new BusinessPartner(selected?.Id ?? Guid.NewGuid(), company.Id, Number, Role, Profile(), true, 1);
                if (selected is null && !Active) return "Neue Kunden/Lieferanten werden zunächst aktiv angelegt.";
                // Number and role cannot change after creation; UpdateAsync only receives the
                // profile and the active flag.
                if (selected is not null && (Number != selected.Number || Role != selected.Role)) return "Nummer und Rolle bleiben nach Anlage erhalten.";
                return "";
            }
            catch (DomainValidationException ex) { return ex.Message; }
        }
    }

    public string AccountNumber { get => accountNumber; set => Set(ref accountNumber, value); }
    public string AccountName { get => accountName; set => Set(ref accountName, value); }
    public Account? SelectedAccount { get => selectedAccount; set => Set(ref selectedAccount, value); }
    /// <summary>
    /// SingleOrDefault expects at most one personal account per partner and throws if the catalog
    /// holds more.
    /// </summary>
    public PersonalAccountInfo? PersonalAccount => catalog.PersonalAccounts.SingleOrDefault(x => x.PartnerId == selected?.Id);
    public string AccountStatus => PersonalAccount is { } a ? $"{a.Number} · {a.Name} · {(a.IsActive ? "Konto aktiv" : "Konto inaktiv")}" : "Noch kein Personenkonto zugeordnet.";
    public string FormTitle => IsNew ? "Neuen Kunden / Lieferanten anlegen" : $"{selected!.Number} · Version {selected.Version}";
    public PartnerHistoryInfo? SelectedHistory { get => selectedHistory; set { if (Set(ref selectedHistory, value)) Changed(nameof(HistoryDetails)); } }
    public string HistoryDetails => SelectedHistory is not { } h ? "Historieneintrag auswählen, um die gespeicherten Stammdatenstände zu vergleichen." : "Vorher:\n" + Describe(h.Before) + "\n\nNachher:\n" + Describe(h.After);
    private static string Describe(PartnerSnapshot? snapshot) => snapshot is null ? "—" : $"{snapshot.Number} · Version {snapshot.Version} · {(snapshot.IsActive ? "aktiv" : "inaktiv")}\n{snapshot.Profile.Name}\n{snapshot.Profile.Contact}\n{snapshot.Profile.Street}\n{snapshot.Profile.PostalCode} {snapshot.Profile.City}\n{snapshot.Profile.Country}\n{snapshot.Profile.Email} · {snapshot.Profile.Phone}\n{VatIdentity.Line(snapshot.Profile.VatId)}";

    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Ungespeicherte Kunden-/Lieferantenänderungen verwerfen?");
    public void RefreshCommands() { foreach (var c in new UiCommand?[] { NewCommand, LoadCommand, SaveCommand, CreateAccountCommand, AssignAccountCommand }) c?.Refresh(); }
    /// <summary>
    /// The base notification goes first. While filling, or before the commands exist, derived
    /// properties and commands are left alone. Field edits re-raise HasChanges, Validation and
    /// CanManageAccounts; account inputs re-raise only HasChanges. Every other call refreshes all
    /// commands.
    /// </summary>
    protected override void Changed(string name = "") { base.Changed(name); if (filling || NewCommand is null) return; if (new[] { nameof(Number), nameof(Role), nameof(Name), nameof(Contact), nameof(Street), nameof(PostalCode), nameof(City), nameof(Country), nameof(Email), nameof(Phone), nameof(VatId), nameof(Active) }.Contains(name)) { base.Changed(nameof(HasChanges)); base.Changed(nameof(Validation)); base.Changed(nameof(CanManageAccounts)); } if (name is nameof(AccountNumber) or nameof(AccountName)) base.Changed(nameof(HasChanges)); RefreshCommands(); }
    public void SetCompany(CompanyInfo? value)
    {
        // Returns early when the company id is unchanged, including null to null.
        if (company?.Id == value?.Id) return;
        // Writes the search and roleFilter fields directly, which skips the discard prompt in
        // their setters.
        company = value; catalog = new([], [], [], []); search = ""; roleFilter = 0; Partners.Clear(); Fill(null); Info = "";
        Changed(nameof(CompanyName)); Changed(nameof(Search)); Changed(nameof(RoleFilter));
    }

    /// <summary>
    /// Skips the reload while edits are pending so they are not overwritten.
    /// </summary>
    public async Task EnsureLoadedAsync() { if (!HasChanges) await LoadAsync(); }
    public async Task LoadAsync()
    {
        if (company is null || service is null) return;
        // Captured before the load so the same partner can be reselected afterwards.
        var id = selected?.Id;
        // Loads off the UI thread. On failure the list and form are cleared before the exception
        // is rethrown to the caller.
        try { catalog = await Task.Run(() => service.LoadAsync(company.Id)); Filter(id); }
        catch { catalog = new([], [], [], []); Partners.Clear(); Fill(null); throw; }
    }

    private void Filter() => Filter(selected?.Id);
    private void Filter(Guid? selectedId)
    {
        // Set while Partners is rebuilt so selection events from the clearing list are ignored.
        filling = true;
        try { Partners.Clear(); foreach (var x in catalog.Partners.Where(x => (RoleFilter == 0 || (int)x.Role == RoleFilter) && new[] { x.Number, x.Profile.Name, x.Profile.Contact, x.Profile.City, x.Profile.Email }.Any(t => t.Contains(Search, StringComparison.CurrentCultureIgnoreCase)))) Partners.Add(x); }
        finally { filling = false; }
        // The previous partner is reselected only if it still passes the filter. For example, a
        // search that hides it leaves the form cleared for a new entry.
        Fill(Partners.FirstOrDefault(x => x.Id == selectedId));
    }
    private void Fill(BusinessPartner? value)
    {
        filling = true;
        try
        {
            selected = value; var profile = value?.Profile;
            Number = value?.Number ?? ""; Role = value?.Role ?? PartnerRole.Customer; Name = profile?.Name ?? ""; Contact = profile?.Contact ?? ""; Street = profile?.Street ?? ""; PostalCode = profile?.PostalCode ?? ""; City = profile?.City ?? ""; Country = profile?.Country ?? ""; Email = profile?.Email ?? ""; Phone = profile?.Phone ?? ""; VatId = profile?.VatId ?? ""; Active = value?.IsActive ?? true;
            AccountNumber = ""; AccountName = ""; SelectedAccount = null;
            // Only accounts of the type the role requires are offered, and none for a new partner.
            AvailableAccounts.Clear(); foreach (var a in catalog.AvailableAccounts.Where(x => value is not null && x.Type == BusinessPartner.RequiredAccountType(value.Role))) AvailableAccounts.Add(a);
            // History is shown in reverse catalog order, and its first entry is preselected.
            History.Clear(); foreach (var h in catalog.History.Where(x => x.PartnerId == value?.Id).Reverse()) History.Add(h);
            SelectedHistory = History.FirstOrDefault();
        }
        finally { filling = false; }
        // Raised after filling ends so the derived properties and commands update once.
        foreach (var name in new[] { nameof(SelectedPartner), nameof(IsNew), nameof(FormTitle), nameof(HasChanges), nameof(Validation), nameof(PersonalAccount), nameof(AccountStatus), nameof(HistoryDetails), nameof(CanManageAccounts) }) Changed(name);
    }

    private Task SaveAsync()
    {
        // Inputs are captured before run, so edits made during the await do not change what is
        // saved.
        var existing = selected; var profile = Profile(); var active = Active; var num = Number; var kind = Role;
        return run(async () =>
        {
            Info = "";
            // Creating returns the new id. Updating passes the version the form was loaded with.
            var id = existing is null ? await Task.Run(() => service.CreateAsync(company!.Id, num, kind, profile)) : existing.Id;
            if (existing is not null) await Task.Run(() => service.UpdateAsync(company!.Id, id, existing.Version, profile, active));
            Info = "Stammdaten gespeichert und protokolliert.";
            // Search and filter are cleared so the saved partner appears in the reloaded list.
            search = ""; roleFilter = 0; Changed(nameof(Search)); Changed(nameof(RoleFilter));
            await ReloadAfterWriteAsync();
            // For a new partner the reload had no id to reselect, so the new id is selected here.
            Fill(Partners.FirstOrDefault(x => x.Id == id));
        }, "Kunden-/Lieferantenstammdaten gespeichert.");
    }

    private Task LinkAsync(bool create)
    {
        var p = selected!; var account = SelectedAccount; var num = AccountNumber; var label = AccountName;
        // Declining the confirmation skips the write entirely.
        if (!interaction.Confirm(create ? "Ein neues Personenkonto mit dieser Nummer anlegen und dauerhaft zuordnen?" : "Dieses bestehende Konto dauerhaft dem ausgewählten Kunden/Lieferanten zuordnen? Die Zuordnung kann nicht auf eine andere Person geändert werden. Bereits vorhandene Buchungen bleiben erhalten.")) return Task.CompletedTask;
        return run(async () =>
        {
            Info = "";
            if (create) await Task.Run(() => service.CreateAccountAsync(company!.Id, p.Id, p.Version, num, label));
            else await Task.Run(() => service.AssignAccountAsync(company!.Id, p.Id, p.Version, account!.Id));
            Info = "Personenkonto gespeichert und dauerhaft zugeordnet.";
            await ReloadAfterWriteAsync();
            // The account is already stored, so a failed account refresh only appends a note and
            // rethrows.
            try { await refreshAccounts(); }
            catch { Info += " Das Konto ist gespeichert; die übrige Ansicht konnte nicht aktualisiert werden. Bitte aktualisieren."; throw; }
        }, "Personenkonto gespeichert.");
    }

    private async Task ReloadAfterWriteAsync()
    {
        // The write has already succeeded. A failed reload appends a notice to Info and rethrows
        // so run can report it.
        try { await LoadAsync(); }
        catch { Info += " Die Änderung ist gespeichert, die Stammdatenansicht konnte aber nicht geladen werden. Bitte neu laden."; throw; }
    }
}
