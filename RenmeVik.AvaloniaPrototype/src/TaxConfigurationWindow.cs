/*
 * Lets a user edit a company's tax configuration (taxation-method periods, tax keys and
 * account-to-key assignments), save it, and preview a tax calculation. The constructor starts from
 * the last revision in the catalog and fills three observable lists that back the list boxes. Add
 * and edit handlers go through ChangeAsync, which opens TaxDefinitionWindow, while remove handlers
 * go through Remove; both clear the Approved box whenever a row changes. Save builds a
 * TaxConfiguration from the current rows and sends it with the version loaded at startup.
 * Calculate and the revision history read data and never alter the edited lists.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>
/// Editor for the versioned tax basis.
/// </summary>
public partial class TaxConfigurationWindow : LedgerOperationWindow
{
	/// <summary>
	/// Null when the window is built by the parameterless constructor; Save and Calculate then
	/// return without doing anything.
	/// </summary>
	private Application.Configuration.ConfigurationService? service;
	/// <summary>
	/// Version of the revision loaded at construction, or 0 when there is none; it is never updated
	/// and is passed to both saving and calculation.
	/// </summary>
	private Guid companyId; private int version;
	/// <summary>
	/// Each row pairs a domain value with its display text; Save persists these values, not the
	/// ListBox contents.
	/// </summary>
	private readonly ObservableCollection<FormChoice<TaxPolicyPeriod>> periods = new();
	private readonly ObservableCollection<FormChoice<TaxKey>> keys = new();
	private readonly ObservableCollection<FormChoice<TaxAccountAssignment>> assignments = new();
	/// <summary>
	/// Used for name lookups and handed to the definition dialog; it stays empty unless the catalog
	/// constructor runs.
	/// </summary>
	private IReadOnlyList<Account> accounts = Array.Empty<Account>();
	/// <summary>Creates the Avalonia window and its bundled Markup view.</summary>
	public TaxConfigurationWindow() { InitializeComponent(); }
	internal TaxConfigurationWindow(
		Application.Configuration.ConfigurationService service, Guid companyId,
		Application.Configuration.ConfigurationCatalog catalog) : this()
	{
		this.service = service; this.companyId = companyId;
		accounts = catalog.Accounts;
		// The last catalog entry is treated as current. With no revisions, version stays 0 and all
		// three lists start empty.
		var current = catalog.TaxRevisions.LastOrDefault(); version = current?.Version ?? 0;
		Heading.Text = current is null ? "Erste Steuerfassung"
			: $"Gespeicherte Fassung {current.Version} · {(current.Configuration.Approved ? "Freigegeben" : "Entwurf")}";
		if (current is not null)
		{
			foreach (var period in current.Configuration.Periods) periods.Add(new(
				period, ShowPeriod(period)));
			foreach (var key in current.Configuration.Keys) keys.Add(new(key, ShowKey(key)));
			foreach (var link in current.Configuration.Assignments) assignments.Add(new(
				link, ShowAssignment(link)));
		}
		Periods.ItemsSource = periods; Keys.ItemsSource = keys; Assignments.ItemsSource = assignments;
		// Reversed so the newest revision comes first; selecting index 0 below shows its details
		// through SelectRevision.
		Revisions.ItemsSource = catalog.TaxRevisions.Reverse().Select(revision => new FormChoice<Application.Configuration.TaxRevision>(
			revision, $"Version {revision.Version} · {revision.Timestamp.ToLocalTime():dd.MM.yyyy HH:mm}")).ToArray();
		Revisions.SelectedIndex = catalog.TaxRevisions.Count > 0 ? 0 : -1;
		// Only active revenue or expense accounts can be chosen for a calculation preview.
		CalculationAccount.ItemsSource = accounts.Where(account => account.IsActive
			&& account.Type is AccountType.Revenue or AccountType.Expense)
			.Select(account => new FormChoice<Guid>(account.Id, AccountName(account.Id))).ToArray();
		CalculationDate.Text = DateTime.Today.ToString("dd.MM.yyyy", Program.German);
		CalculationBasis.ItemsSource = new[]
		{
			new FormChoice<AmountBasis>(AmountBasis.Net, "Netto"),
			new FormChoice<AmountBasis>(AmountBasis.Gross, "Brutto"),
		};
		CalculationBasis.SelectedIndex = 0;
	}
	/// <summary>
	/// A null index tells ChangeAsync to append a new row instead of replacing one.
	/// </summary>
	private async void AddPeriod(object? sender, RoutedEventArgs e) => await ChangeAsync(periods,
		TaxDefinitionKind.Policy, ShowPeriod, null);
	private async void AddKey(object? sender, RoutedEventArgs e) => await ChangeAsync(keys,
		TaxDefinitionKind.Key, ShowKey, null);
	private async void AddAssignment(object? sender, RoutedEventArgs e) => await ChangeAsync(assignments,
		TaxDefinitionKind.Assignment, ShowAssignment, null);
	private async void EditPeriod(object? sender, RoutedEventArgs e) => await EditAsync(Periods, periods,
		TaxDefinitionKind.Policy, ShowPeriod);
	private async void EditKey(object? sender, RoutedEventArgs e) => await EditAsync(Keys, keys,
		TaxDefinitionKind.Key, ShowKey);
	private async void EditAssignment(object? sender, RoutedEventArgs e) => await EditAsync(Assignments,
		assignments, TaxDefinitionKind.Assignment, ShowAssignment);
	private void RemovePeriod(object? sender, RoutedEventArgs e) => Remove(Periods, periods);
	private void RemoveKey(object? sender, RoutedEventArgs e) => Remove(Keys, keys);
	private void RemoveAssignment(object? sender, RoutedEventArgs e) => Remove(Assignments, assignments);
	/// <summary>
	/// Without a selection, editing does nothing.
	/// </summary>
	private Task EditAsync<T>(
		ListBox list, ObservableCollection<FormChoice<T>> items, TaxDefinitionKind kind,
		Func<T, string> describe) where T : class => list.SelectedIndex < 0 ? Task.CompletedTask
		: ChangeAsync(items, kind, describe, list.SelectedIndex);
	private async Task ChangeAsync<T>(
		ObservableCollection<FormChoice<T>> items, TaxDefinitionKind kind,
		Func<T, string> describe, int? index) where T : class
	{
		// When editing, the dialog gets the selected value. It also gets a snapshot of the current
		// keys, including unsaved ones, so an assignment can refer to them.
		var dialog = new TaxDefinitionWindow(kind, index is { } item ? items[item].Value : null,
			accounts, keys.Select(item => item.Value).ToArray());
		// A cancelled dialog or a result of another type leaves the list and the approval
		// unchanged.
		if (await dialog.ShowDialog<object>(this) is not T values) return;
		var choice = new FormChoice<T>(values, describe(values));
		// Replacing at the same index keeps the row's position in the list.
		if (index is { } existing) items[existing] = choice;
		else items.Add(choice);
		Approved.IsChecked = false; // A changed rule set is not silently approved.
	}
	private void Remove<T>(ListBox list, ObservableCollection<FormChoice<T>> items)
	{
		if (list.SelectedIndex < 0) return;
		// Removing a row also withdraws approval, just as an edit does.
		items.RemoveAt(list.SelectedIndex); Approved.IsChecked = false;
	}
	private async void Save(object? sender, RoutedEventArgs e)
	{
		if (service is null) return;
		await SaveAndCloseAsync(Editor, Status, async () =>
		{
			// Approval counts only when the box is explicitly checked (an indeterminate state is
			// false); a null review note is stored as an empty string.
			var configuration = new TaxConfiguration(Approved.IsChecked == true,
				ReviewNote.Text ?? "", periods.Select(row => row.Value), keys.Select(row => row.Value),
				assignments.Select(row => row.Value));
			// The save call runs off the UI thread; the loaded version goes with it.
			await Task.Run(() => service.SaveTaxAsync(companyId, version, configuration));
			return true;
		});
	}
	private async void Calculate(object? sender, RoutedEventArgs e)
	{
		// The sender must be a Button so it can be disabled while the preview is computed and
		// re-enabled in finally.
		if (service is null || sender is not Button button) return;
		CalculationText.Text = null; button.IsEnabled = false;
		try
		{
			var account = CalculationAccount.SelectedItem as FormChoice<Guid>
				?? throw new DomainValidationException("Bitte ein Ertrags- oder Aufwandskonto wählen.");
			var day = RequiredDate(CalculationDate.Text, "Datum");
			var value = RequiredAmount(CalculationAmount.Text);
			// With no basis selected, the preview uses Net.
			var basis = (CalculationBasis.SelectedItem as FormChoice<AmountBasis>)?.Value
				?? AmountBasis.Net;
			var preview = await Task.Run(() => service.CalculateAsync(
				companyId, account.Value, day, value, basis, version));
			// Rates are stored in basis points, so 1900 is shown as 19.00 %.
			CalculationText.Text = $"Fassung {version} · {preview.Code} · {ShowMethod(preview.Method)}\n"
				+ $"Netto {preview.Net:N2} EUR · Steuer {preview.Tax:N2} EUR · Brutto {preview.Gross:N2} EUR\n"
				+ $"{ShowCategory(preview.Category)} · {preview.RateBasisPoints / 100m:N2} % · "
				+ $"Steuerkonto {AccountName(preview.TaxAccountId)}";
		}
		catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
		{
			// Only errors that LocalStorageErrors classifies as expected are shown here; other
			// exceptions propagate.
			CalculationText.Text = LocalStorageErrors.Describe(exception);
		}
		finally { button.IsEnabled = true; }
	}
	private void SelectRevision(object? sender, SelectionChangedEventArgs e)
	{
		// Returns early when the selection changes before RevisionDetails is available.
		if (RevisionDetails is null) return;
		if (Revisions.SelectedItem is not FormChoice<Application.Configuration.TaxRevision> item)
		{
			RevisionDetails.Text = null; return;
		}
		// The details list the actor, the approval state and the note, followed by every period,
		// key and assignment line.
		var configuration = item.Value.Configuration;
		RevisionDetails.Text = string.Join("\n", new[]
		{
			item.Value.Actor,
			configuration.Approved ? "Freigegeben" : "Entwurf",
			configuration.ReviewNote,
		}
			.Concat(configuration.Periods.Select(ShowPeriod))
			.Concat(configuration.Keys.Select(ShowKey))
			.Concat(configuration.Assignments.Select(ShowAssignment)));
	}
	/// <summary>
	/// A null id shows a dash; an id not found among the loaded accounts shows the raw Guid.
	/// </summary>
	private string AccountName(Guid? id) => id is null ? "–"
		: accounts.FirstOrDefault(row => row.Id == id.Value) is { } account ? account.Number + " · " + account.Name
		: id.Value.ToString();
	private static string ShowPeriod(TaxPolicyPeriod row) =>
		$"{row.From:dd.MM.yyyy}–{row.Until:dd.MM.yyyy} · {ShowMethod(row.Method)} · {row.Evidence}";
	private string ShowKey(TaxKey row) =>
		$"{row.Code} · {row.Name} · {ShowCategory(row.Category)} · {row.RateBasisPoints / 100m:N2} % · "
		+ $"{AccountName(row.TaxAccountId)} · {row.From:dd.MM.yyyy}–{row.Until:dd.MM.yyyy} · {row.Source}";
	private string ShowAssignment(TaxAccountAssignment row) =>
		$"{AccountName(row.AccountId)} → {row.Code} · {row.From:dd.MM.yyyy}–{row.Until:dd.MM.yyyy}";
	/// <summary>
	/// Every method other than Agreed is shown as cash taxation.
	/// </summary>
	private static string ShowMethod(TaxationMethod method) => method == TaxationMethod.Agreed
		? "Soll-Versteuerung" : "Ist-Versteuerung";
	/// <summary>
	/// Any category other than the three named ones is shown as not taxable.
	/// </summary>
	private static string ShowCategory(TaxCategory category) => category switch
	{
		TaxCategory.OutputVat => "Umsatzsteuer",
		TaxCategory.InputVat => "Vorsteuer",
		TaxCategory.Exempt => "Steuerfrei",
		_ => "Nicht steuerbar",
	};
	/// <summary>
	/// Closes without saving, so unsaved edits are discarded.
	/// </summary>
	private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
