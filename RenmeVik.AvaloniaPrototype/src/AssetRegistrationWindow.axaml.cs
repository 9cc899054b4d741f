/*
 * Registers a new fixed asset from a posted journal line, or edits the name, location and serial
 * of an existing one. The internal constructor picks the mode: edit mode fills the text boxes from
 * the newest profile, hides the acquisition fields and returns early, while new mode fills the
 * journal, expense-account and document pickers. Picking a journal refills the debit-line picker
 * and both dates, and picking a line copies its debit into the cost box. Save builds a Metadata
 * change or an AssetDraft, passes the catalog revision to the service, and runs the call through
 * SaveAndCloseAsync.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Assets;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;

namespace RenmeVik.AvaloniaPrototype;

public partial class AssetRegistrationWindow : LedgerOperationWindow
{
    /// <summary>
    /// These fields stay null when the parameterless constructor is used alone, and Save returns
    /// early in that case.
    /// </summary>
    private AssetService service = null!;
    private AssetCatalog catalog = null!;
    private Guid companyId;
    private RegisteredAsset? existing;

    AssetJournal? SelectedJournal
        => (Journal.SelectedItem as FormChoice<AssetJournal>)?.Value;

    /// <summary>
    /// Accounts keyed by Id, rebuilt from the catalog; IsAssetDebit needs it, so it must be filled
    /// before any picker is populated.
    /// </summary>
    Dictionary<Guid, Account> accounts = new();

    public AssetRegistrationWindow()
    {
        InitializeComponent();
    }

    internal AssetRegistrationWindow(AssetService service, Guid companyId,
        AssetCatalog catalog, RegisteredAsset? existing) : this()
    {
        this.service = service;
        this.companyId = companyId;
        this.catalog = catalog;
        this.existing = existing;
        accounts = catalog.Accounts.ToDictionary(account => account.Id);

        if (existing is not null)
        {
            Title = "Anlagenstammdaten bearbeiten";
            AcquisitionPane.IsVisible = false;
            Height = 470;
            // Takes the last Metadata row in History order, falling back to the definition's
            // profile when no such row exists.
            var profile = existing.History.LastOrDefault(row
                    => row.Change.Action == AssetAction.Metadata)?.Change.Profile
                ?? existing.Definition.Profile;
            AssetName.Text = profile.Name;
            Location.Text = profile.Location;
            Serial.Text = profile.Serial;
            Number.Text = existing.Definition.Number;
            // Number is locked because the Metadata change built in Save does not carry a number.
            Number.IsReadOnly = true;
            SaveButton.Content = "Stammdaten speichern";
            return;
        }

        // Offers only journals that are neither reversed nor reversals and have at least one asset
        // debit line, newest first.
        Journal.ItemsSource = catalog.Journals
            .Where(row => !row.Reversed && row.ReversesId is null
                && row.Lines.Any(IsAssetDebit))
            .OrderByDescending(row => row.Date)
            .Select(row => new FormChoice<AssetJournal>(row,
                $"{row.Date:dd.MM.yyyy} · {row.Number}"))
            .ToArray();
        Expense.ItemsSource = catalog.Accounts
            .Where(row => row.IsActive && row.Type == AccountType.Expense)
            .Select(row => new FormChoice<Guid>(row.Id, $"{row.Number} · {row.Name}"))
            .ToArray();
        // A null choice is put first and selected, so the default is no document.
        Document.ItemsSource = catalog.Documents.Select(row
                => new FormChoice<Guid?>(row.Id, row.FileName))
            .Prepend(new(null, "Kein Originalbeleg gewählt"))
            .ToArray();
        Document.SelectedIndex = 0;
    }

    /// <summary>
    /// Matches a pure debit (debit above zero, credit zero) on an active asset account found in the
    /// catalog.
    /// </summary>
    bool IsAssetDebit(AssetJournalLine line)
        => line.Debit > 0 && line.Credit == 0
            && accounts.TryGetValue(line.AccountId, out var account)
            && account is { IsActive: true, Type: AccountType.Asset };

    void ChangeJournal(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised while SourceLine is still null.
        if (SourceLine is null) return;
        var journal = SelectedJournal;
        var choices = (journal?.Lines ?? [])
            .Where(IsAssetDebit)
            .Select(line =>
            {
                // The indexer cannot miss, because IsAssetDebit already found this account.
                var account = accounts[line.AccountId];
                return new FormChoice<AssetJournalLine>(line,
                    $"{line.Position + 1} · {account.Number} · {account.Name} · " +
                    $"Soll {line.Debit:N2} EUR");
            })
            .ToArray();
        SourceLine.ItemsSource = choices;
        // Auto-selects only a single candidate; with two asset debit lines, nothing is selected
        // and the user must choose.
        SourceLine.SelectedIndex = choices.Length == 1 ? 0 : -1;
        // Both dates default to the journal date and are cleared when no journal is selected.
        Acquired.Text = journal?.Date.ToString("dd.MM.yyyy", Program.German);
        InUse.Text = journal?.Date.ToString("dd.MM.yyyy", Program.German);
    }

    void ChangeLine(object? sender, SelectionChangedEventArgs e)
    {
        if (Cost is null) return;
        Cost.Text = (SourceLine.SelectedItem as FormChoice<AssetJournalLine>)?
            .Value.Debit.ToString("F2", Program.German);
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        // Local copies are null-checked once and captured by the lambdas below.
        var current = service; var data = catalog;
        if (current is null || data is null) return;

        await SaveAndCloseAsync<Guid?>(Editor, Status, async () =>
        {
            var profile = new AssetProfile(
                AssetName.Text?.Trim() ?? "", Location.Text?.Trim() ?? "",
                Serial.Text?.Trim() ?? "");
            string? note = Note.Text?.Trim() ?? "";
            if (existing is not null)
            {
                var id = existing.Definition.Id;
                // Version is one above the current version, the amount is 0, and the acquisition
                // date is kept, so only the profile changes.
                var change = new AssetChange(Guid.NewGuid(), id, existing.Version + 1,
                    AssetAction.Metadata, existing.Definition.Acquired, 0,
                    null, null, profile, null, null, note);
                // Task.Run keeps the service call off the UI thread.
                await Task.Run(() => current.ChangeAsync(companyId, data.Revision,
                    change, CancellationToken.None));
                return id;
            }

            // Each missing choice throws DomainValidationException before the service is called.
            var journal = SelectedJournal ?? throw new RenmeVik.Domain.DomainValidationException(
                "Bitte die Anschaffungsbuchung wählen.");
            var line = (SourceLine.SelectedItem as FormChoice<AssetJournalLine>)?.Value
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte eine Sollposition auf dem Anlagenkonto wählen.");
            var expense = (Expense.SelectedItem as FormChoice<Guid>)?.Value
                ?? throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte ein AfA-Aufwandskonto wählen.");
            // NumberStyles.None accepts digits only, so "36" parses but " 36", "+36" and "3.6"
            // fail, as does a null text.
            if (!int.TryParse(Months.Text,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var months))
                throw new RenmeVik.Domain.DomainValidationException(
                    "Bitte die Nutzungsdauer in ganzen Monaten eingeben.");
            var draft = new AssetDraft(Number.Text?.Trim() ?? "", profile,
                RequiredDate(Acquired.Text, "Anschaffung"),
                RequiredDate(InUse.Text, "Nutzungsbeginn"),
                RequiredAmount(Cost.Text), RequiredAmount(Residual.Text), months,
                line.AccountId, expense, journal.Id, line.Position,
                (Document.SelectedItem as FormChoice<Guid?>)?.Value,
                Reviewed.IsChecked == true, note);
            // Returns the id that RegisterAsync gives back.
            return await Task.Run(() => current.RegisterAsync(companyId,
                data.Revision, draft, CancellationToken.None));
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
