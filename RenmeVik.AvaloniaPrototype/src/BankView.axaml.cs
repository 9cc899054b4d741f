/*
 * Shows one company's imported bank movements for a chosen active asset account and compares them
 * with the posted journal for that account. It also opens dialogs to import bank files, edit CSV
 * import profiles, match a movement and undo a match. The host calls SetActions and SetWorkspace,
 * then ActivateAsync. ActivateAsync loads the bank and business catalogs off the UI thread,
 * refills the account and profile lists, and hands over to ApplyFilter, which builds the movement
 * rows and the reconciliation text. Each button action runs through the injected run wrapper and
 * reloads through ActivateAsync after a dialog reports success.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Business;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Invoices;
using RenmeVik.Infrastructure.Banking;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class BankView : UserControl
{
    /// <summary>
    /// The file picker offers this filter when no CSV profile is chosen, because the built-in
    /// parser accepts both CSV and camt XML. Both letter cases are listed so the patterns match
    /// either spelling of the extension.
    /// </summary>
    static readonly FilePickerFileType BankFiles = new("Bankdateien (CSV, camt-XML)")
    {
        Patterns = ["*.csv", "*.CSV", "*.xml", "*.XML"]
    };
    /// <summary>
    /// The file picker offers this filter once a CSV profile is chosen, since a mapped import reads
    /// CSV only.
    /// </summary>
    static readonly FilePickerFileType CsvFiles = new("CSV-Dateien") { Patterns = ["*.csv", "*.CSV"] };
    /// <summary>
    /// Identifies the current workspace together with company; SetWorkspace compares against both
    /// to skip rebuilding.
    /// </summary>
    LocalLedgerDatabase? database;
    CompanyInfo? company;
    bool encrypted;
    BankService? service;
    BusinessService? profiles;
    BankCatalog? catalog;
    BusinessCatalog? profileCatalog;
    /// <summary>
    /// Holds the BankRules.Active subset of the match history. ApplyFilter uses it to compute
    /// remaining amounts and ShowHistory uses it to enable undo.
    /// </summary>
    IReadOnlyList<BankMatch> activeMatches = [];
    /// <summary>
    /// Set while ActivateAsync replaces list sources, so the SelectionChanged events this raises do
    /// not run ApplyFilter on half-filled lists.
    /// </summary>
    bool filling;
    /// <summary>
    /// Every button action is passed through this wrapper, and report receives the status text.
    /// Both are dereferenced with !, so SetActions must run before any handler fires.
    /// </summary>
    Func<Func<Task>, Task>? run;
    Action<string>? report;

    /// <summary>
    /// The null-conditional reads let these properties be called by events raised while the named
    /// controls are not yet assigned.
    /// </summary>
    FormChoice<Account>? SelectedAccount => BankAccount?.SelectedItem as FormChoice<Account>;
    /// <summary>
    /// Returns null both when nothing is selected and when the leading built-in format entry is
    /// selected, whose value is null.
    /// </summary>
    CsvProfile? SelectedProfile => (Profile?.SelectedItem as FormChoice<CsvProfile>)?.Value;
    BankListRow? Selected => Rows?.SelectedItem as BankListRow;

    public BankView() => InitializeComponent();
    internal void SetActions(Func<Func<Task>, Task> selectedRun, Action<string> selectedReport)
    {
        run = selectedRun;
        report = selectedReport;
    }

    internal void SetWorkspace(LocalLedgerDatabase? selectedDatabase,
        CompanyInfo? selectedCompany, bool isEncrypted)
    {
        // When the same database instance and company id come in again, the existing catalogs and
        // selections stay in place.
        if (ReferenceEquals(database, selectedDatabase) && company?.Id == selectedCompany?.Id)
            return;
        database = selectedDatabase;
        company = selectedCompany;
        encrypted = isEncrypted;
        // Services are rebuilt per workspace and stay null without a database, which makes
        // ActivateAsync return early.
        service = database is null ? null : new BankService(
            new SqliteBankStore(database, "MelteVio Avalonia"), new LocalBankParser(), new LocalBankFiles());
        profiles = database is null ? null : new BusinessService(
            new SqliteBusinessStore(database, "MelteVio Avalonia"));
        profileCatalog = null;
        catalog = null;
        activeMatches = [];
        // Clears everything from the previous company so stale rows do not show before
        // ActivateAsync reloads.
        Rows.ItemsSource = BankAccount.ItemsSource = Profile.ItemsSource = null;
        From.Text = Until.Text = Reconciliation.Text = null;
        ImportButton.IsEnabled = false;
        NoCompany.IsVisible = company is null;
        WorkspacePane.IsVisible = company is not null;
    }

    internal async Task ActivateAsync()
    {
        // Needs both services and a company; without them the view keeps its cleared state.
        if (service is not { } current || profiles is not { } business || company is not { } selected) return;
        // Current account, entry and profile ids are captured before the reload so the same items
        // can be reselected afterwards.
        var accountId = SelectedAccount?.Value.Id;
        var selection = Selected?.Entry.Id;
        var profileId = SelectedProfile?.Id;
        // Both catalogs load on the thread pool, one after the other. The fields are assigned only
        // after both loads have finished.
        var data = await Task.Run(() => current.LoadAsync(selected.Id));
        var profileData = await Task.Run(() => business.LoadAsync(selected.Id));
        catalog = data;
        profileCatalog = profileData;
        activeMatches = BankRules.Active(data.History);
        // Accounts listed as partners' personal accounts are excluded, so only active asset
        // accounts, ordered by number, can be chosen as bank accounts.
        var personal = data.Invoices.Partners.PersonalAccounts.Select(row => row.AccountId).ToHashSet();
        var accounts = data.Invoices.Accounts.Where(account => account.IsActive &&
            account.Type == AccountType.Asset && !personal.Contains(account.Id))
            .OrderBy(account => account.Number).Select(account => new FormChoice<Account>(
                account, $"{account.Number} · {account.Name}")).ToArray();
        // The finally block clears filling even if assigning sources throws. ApplyFilter then runs
        // once with the restored entry id.
        filling = true;
        try
        {
            BankAccount.ItemsSource = accounts;
            // Reselects the previous account by id, otherwise the first one; the selection stays
            // null when no account qualifies.
            BankAccount.SelectedItem = accounts.FirstOrDefault(row => row.Value.Id == accountId)
                ?? accounts.FirstOrDefault();
            ShowProfiles(profileId);
        }
        finally { filling = false; }
        ApplyFilter(selection);
    }

    void ShowProfiles(Guid? id)
    {
        // Profiles are sorted case-insensitively by name and placed after a leading entry with a
        // null value that stands for the built-in format. Because of that entry, rows[0] always
        // exists.
        var rows = (profileCatalog?.Latest<CsvProfile>("csv-profile") ?? [])
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => new FormChoice<CsvProfile>(row, row.Name)).Prepend(
                new FormChoice<CsvProfile>(null!, "CSV / camt.053")).ToArray();
        Profile.ItemsSource = rows;
        Profile.SelectedItem = rows.FirstOrDefault(row => row.Value?.Id == id) ?? rows[0];
        EditProfileButton.IsEnabled = SelectedProfile is not null;
    }

    async void Reload(object? sender, RoutedEventArgs e) => await run!(ActivateAsync);
    /// <summary>
    /// A date edit keeps the selected entry when it is still in range, while an account change
    /// falls back to the first row.
    /// </summary>
    void ChangeDate(object? sender, TextChangedEventArgs e) => ApplyFilter(Selected?.Entry.Id);
    void ChangeAccount(object? sender, SelectionChangedEventArgs e) => ApplyFilter();
    void ChangeProfile(object? sender, SelectionChangedEventArgs e)
    {
        // The null check covers the event firing while the XAML is still loading.
        if (EditProfileButton is not null)
            EditProfileButton.IsEnabled = SelectedProfile is not null;
    }

    void ApplyFilter(Guid? id = null)
    {
        // Returns without changes during filling, before the first load, and while controls are
        // not yet assigned.
        if (filling || catalog is null || Reconciliation is null) return;
        ImportButton.IsEnabled = SelectedAccount is not null;
        var account = SelectedAccount;
        if (account is null)
        {
            Rows.ItemsSource = null;
            Reconciliation.Text = "Für den Bankimport wird ein aktives Bank-Aktivkonto benötigt.";
            return;
        }
        // An empty From means no lower bound (MinValue) and an empty Until means no upper bound
        // (MaxValue). A range whose start lies after its end counts as invalid.
        if (!TryDate(From.Text, DateOnly.MinValue, out var start)
            || !TryDate(Until.Text, DateOnly.MaxValue, out var end) || start > end)
        {
            Rows.ItemsSource = null;
            Reconciliation.Text = "Bitte einen gültigen Zeitraum im Format TT.MM.JJJJ eingeben.";
            return;
        }
        // Sums active match amounts per movement; a movement with no matches gets 0 through
        // GetValueOrDefault.
        var matched = activeMatches.GroupBy(row => row.MovementId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));
        // Remaining is the absolute movement amount minus matched amounts, so sign does not
        // matter. For example, a movement of -120 with active matches of 50 leaves 70 to assign.
        var rows = catalog.Entries.Where(row => row.AccountId == account.Value.Id &&
            row.Movement.BookingDate >= start && row.Movement.BookingDate <= end)
            .Select(row => new BankListRow(row, Math.Abs(row.Movement.Amount) -
                matched.GetValueOrDefault(row.Id))).OrderByDescending(row => row.Entry.Movement.BookingDate)
            .ThenBy(row => row.Entry.Movement.Reference).ToArray();
        Rows.ItemsSource = rows;
        Rows.SelectedItem = rows.FirstOrDefault(row => row.Entry.Id == id) ?? rows.FirstOrDefault();
        // The bank total keeps signs, while the ledger total is debit minus credit of posted lines
        // on this account in the same range. For example, a bank total of 1000 against a ledger
        // total of 950 shows a difference of 50.
        var bank = rows.Sum(row => row.Entry.Movement.Amount);
        var ledger = catalog.Invoices.Journal.Where(row => row.Journal.Posted &&
            row.Journal.Date >= start && row.Journal.Date <= end)
            .SelectMany(row => row.Journal.Lines).Where(line => line.AccountId == account.Value.Id)
            .Sum(line => line.Debit - line.Credit);
        var open = rows.Sum(row => row.Remaining);
        Reconciliation.Text = $"{rows.Length} Umsätze · Bankdateien {BankListRow.Money(bank)}"
            + $" · Journal inkl. Stornos {BankListRow.Money(ledger)} · Differenz {BankListRow.Money(bank - ledger)}"
            + $"\nNoch zuzuordnen {BankListRow.Money(open)} · Bewegungen im gewählten Zeitraum";
    }

    async void PreviewImport(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (service is null || company is null || SelectedAccount is null
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            var profile = SelectedProfile;
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Bankdatei zur Prüfung auswählen",
                FileTypeFilter = [profile is null ? BankFiles : CsvFiles]
            });
            // Only the first picked file is used, and it is disposed when the action ends.
            using var file = files.FirstOrDefault();
            if (file is null) return;
            // A file without a local path is rejected with a DomainValidationException.
            var path = file.TryGetLocalPath() ?? throw new DomainValidationException(
                "Bitte eine lokale Bankdatei auswählen.");
            // The checked fields are copied into locals before the awaits, so the background call
            // and the dialog use the values that passed the guard.
            var current = service;
            var selected = company;
            var account = SelectedAccount;
            var preview = await Task.Run(() => profile is null
                ? current.PreviewAsync(selected.Id, account.Value.Id, path)
                : current.PreviewMappedAsync(selected.Id, account.Value.Id, path, profile));
            var dialog = new BankImportWindow(current, preview, selected.Name,
                account.Label, encrypted);
            // The dialog returns the new import id, or null when it was cancelled.
            var id = await dialog.ShowDialog<Guid?>(owner);
            if (id is null) return;
            await ActivateAsync();
            // After the reload, selects the first entry that belongs to the new import, or the
            // first row when none is found.
            ApplyFilter(catalog?.Entries.FirstOrDefault(row => row.ImportId == id)?.Id);
            report!("Bankquelle und neue Umsätze gespeichert.");
        });
    }

    async void CreateProfile(object? sender, RoutedEventArgs e) =>
        await EditProfileAsync(null);

    async void EditProfile(object? sender, RoutedEventArgs e)
    {
        if (SelectedProfile is { } profile)
            await EditProfileAsync(profile);
    }

    /// <summary>
    /// A null profile creates a new profile. Only the business catalog is reloaded afterwards, and
    /// the saved profile id becomes the selection.
    /// </summary>
    Task EditProfileAsync(CsvProfile? profile) => run!(async () =>
    {
        if (profiles is not { } current || profileCatalog is not { } existing
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        var id = await new BankCsvProfileWindow(current, existing, profile).ShowDialog<Guid?>(owner);
        if (id is null) return;
        var data = await Task.Run(() => current.LoadAsync(existing.CompanyId));
        profileCatalog = data;
        ShowProfiles(id);
        report!("CSV-Importprofil gespeichert.");
    });

    async void Match(object? sender, RoutedEventArgs e) => await RunMatchAsync(null);
    async void Undo(object? sender, RoutedEventArgs e)
    {
        if (History.SelectedItem is FormChoice<BankMatch> row)
            await RunMatchAsync(row.Value);
    }

    /// <summary>
    /// A null undo starts a new match for the selected entry's remaining amount; otherwise the
    /// given match is reversed. The dialog returns true only when something was saved.
    /// </summary>
    Task RunMatchAsync(BankMatch? undo) => run!(async () =>
    {
        if (service is null || company is null || catalog is null || Selected is null
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        if (!await new BankMatchWindow(service, catalog, company.Id, Selected.Entry,
            Selected.Remaining, undo).ShowDialog<bool>(owner))
            return;
        await ActivateAsync();
        report!(undo is null ? "Bankumsatz zugeordnet." : "Bankabgleich aufgehoben.");
    });

    async void ShowSource(object? sender, RoutedEventArgs e)
    {
        await run!(async () =>
        {
            if (Selected is not { } row || catalog is null
                || TopLevel.GetTopLevel(this) is not Window owner) return;
            // Single expects exactly one import with the entry's import id and throws otherwise.
            await new BankSourceWindow(catalog.Imports.Single(
                import => import.Id == row.Entry.ImportId)).ShowDialog(owner);
        });
    }

    void SelectEntry(object? sender, SelectionChangedEventArgs e)
    {
        if (Details is null) return;
        // Hiding first means that a missing selection or catalog leaves the details hidden.
        Details.IsVisible = false;
        if (Selected is not { } row || catalog is null) return;
        var movement = row.Entry.Movement;
        Details.IsVisible = true;
        Heading.Text = row.Title;
        // Matching is offered only while some amount remains unassigned.
        MatchButton.IsEnabled = row.Remaining > 0;
        // Blank lines are dropped, so optional fields such as the counter account appear only when
        // set.
        MovementDetails.Text = string.Join("\n", new[]
        {
            $"{row.Summary} · Valuta {movement.ValueDate:dd.MM.yyyy}",
            movement.Purpose,
            "Konto " + row.Entry.ExternalAccount,
            string.IsNullOrWhiteSpace(movement.CounterAccount) ? null
                : "Gegenkonto " + movement.CounterAccount,
            string.IsNullOrWhiteSpace(movement.EndToEnd) ? null
                : "End-to-End-Referenz " + movement.EndToEnd,
            movement.Reversal ? "Stornoumsatz laut Bankdatei" : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Shows this movement's match history with the highest sequence first and selects that
        // entry.
        var rows = catalog.History.Where(item => item.MovementId == row.Entry.Id)
            .OrderByDescending(item => item.Sequence).Select(item => new FormChoice<BankMatch>(item,
                item.Undo ? $"{item.Date:dd.MM.yyyy} · Aufhebung"
                    : $"{item.Date:dd.MM.yyyy} · Zugeordnet {BankListRow.Money(item.Amount)}")).ToArray();
        History.ItemsSource = rows;
        History.SelectedIndex = rows.Length == 0 ? -1 : 0;
        HistoryPane.IsVisible = rows.Length > 0;
        ShowHistory();
        // Resets scrolling so a new entry's details start at the top.
        DetailScroll.Offset = default;
    }

    void SelectHistory(object? sender, SelectionChangedEventArgs e) => ShowHistory();
    void ShowHistory()
    {
        if (HistoryDetails is null || UndoButton is null) return;
        HistoryDetails.Text = null;
        UndoButton.IsEnabled = false;
        if (History.SelectedItem is not FormChoice<BankMatch> choice || catalog is null) return;
        var item = choice.Value;
        // Undo is enabled only for matches in activeMatches.
        UndoButton.IsEnabled = activeMatches.Any(row => row.Id == item.Id);
        var journalEntry = catalog.Invoices.Journal.FirstOrDefault(
            row => row.Journal.Id == item.JournalId);
        var payment = catalog.Invoices.Events.FirstOrDefault(row => row.Id == item.PaymentId);
        // The invoice is found through the payment's invoice id, and no invoice is found when the
        // payment is missing.
        var invoice = catalog.Invoices.Invoices.FirstOrDefault(
            row => row.Id == payment?.InvoiceId);
        // Looks up the earlier match that this history item reverses, if any.
        var previous = catalog.History.FirstOrDefault(row => row.Id == item.ReversesId);
        HistoryDetails.Text = string.Join("\n", new[]
        {
            item.Note,
            journalEntry?.Label,
            invoice is null ? null : (item.CreatedPayment ? "Erzeugte OP-Zahlung" : "Vorhandene OP-Zahlung")
                + " · " + invoice.Number,
            previous is null ? null : $"Abgleich vom {previous.Date:dd.MM.yyyy}"
                + $" · {BankListRow.Money(previous.Amount)}",
            $"{item.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {item.Actor}"
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Empty input returns true with the fallback. Otherwise the text must parse through
    /// MainWindow.TryReadDate to a non-default date.
    /// </summary>
    static bool TryDate(string? text, DateOnly fallback, out DateOnly date)
    {
        date = fallback;
        return string.IsNullOrWhiteSpace(text)
            || MainWindow.TryReadDate(text, out date) && date != default;
    }
}
