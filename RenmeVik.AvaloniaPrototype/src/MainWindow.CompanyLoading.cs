/*
 * Loads the selected company's workspace into the booking form and every workspace tab, and
 * supplies the item templates and helpers for the split dialog and reopening a saved ledger.
 * LoadCompanyAsync disables the booking pane and reads a company snapshot off the UI thread. It
 * then restores the previous debit and credit choices by id and hands the database and company to
 * each view. Finally it picks a default booking date and prepares the document archive and receipt
 * batch before activating the current tab. Without a session or selected company, every view gets
 * an empty workspace instead.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Interactivity;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Accounts;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using PDFiumCore;
using SkiaSharp;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window
{
    /// <summary>
    /// Key store that holds no keys: Contains is false, loading yields null, Forget does nothing
    /// and saving throws NotSupportedException, so keys can only come from key files.
    /// </summary>
    private sealed class PortableKeyOnly : ILocalKeyStore
    {
        public bool Contains(string ledgerPath) => false;
        public Task<LedgerKey?> LoadAsync(string ledgerPath, CancellationToken ct = default) => Task.FromResult<LedgerKey?>(null);
        public Task SaveAsync(string ledgerPath, LedgerKey key, CancellationToken ct = default) =>
            throw new NotSupportedException("Der Prototyp verwendet portable Schlüsseldateien.");
        public void Forget(string ledgerPath)
        {
        }
    }

    /// <summary>
    /// One shared template instance, returned by CreateCompanyTemplate, shows each company by its
    /// bound Name and cuts overlong names with an ellipsis.
    /// </summary>
    private static readonly FuncDataTemplate<CompanyInfo> CompanyItemTemplate = new((company, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Name"),
        TextTrimming = TextTrimming.CharacterEllipsis,
    });

    private static FuncDataTemplate<CompanyInfo> CreateCompanyTemplate() => CompanyItemTemplate;
    /// <summary>
    /// Unlike the company template, a new template is created on each call here and in
    /// CreateJournalTemplate.
    /// </summary>
    private static FuncDataTemplate<Account> CreateAccountTemplate() => new((_, _) => (Control)TemplateBuilders.BuildAccountLabel(null!));
    private static FuncDataTemplate<JournalInfo> CreateJournalTemplate() => new((_, _) => (Control)TemplateBuilders.BuildJournalRow(null!));

    /// <summary>
    /// The dialog offers the accounts bound to the debit list. Without existing split lines it
    /// starts from two lines built from the single booking: the debit account carries the amount in
    /// the debit column, and the credit account carries it in the credit column. A null result
    /// leaves the split lines unchanged.
    /// </summary>
    private async Task OpenSplitDialogAsync()
    {
        var accounts = Debit.ItemsSource?.OfType<Account>().ToArray() ?? Array.Empty<Account>();
        IReadOnlyList<OcrBookingDraftLine> current = splitLines ??
        [
            new OcrBookingDraftLine((Debit.SelectedItem as Account)?.Id, Amount.Text, null),
            new OcrBookingDraftLine((Credit.SelectedItem as Account)?.Id, null, Amount.Text),
        ];
        var result = await new BookingSplitWindow(accounts, current).ShowDialog<IReadOnlyList<OcrBookingDraftLine>?>(this);
        if (result is not null)
            SetSplitLines(result);
    }

    private async Task ReopenSavedFileAsync(string savedPath)
    {
        // The path is normalized with the .ledger extension before it is shown and used, so both
        // values agree.
        var normalized = LocalFilePaths.Normalize(savedPath, ".ledger");
        LedgerPath.Text = normalized;
        // Clears any key file path so the reopen relies on the key remembered for this file.
        KeyPath.Text = null;
        await OpenFileAsync(new LedgerOpenRequest(LedgerOpenMode.OpenExisting, normalized, null, false, null, true));
    }

    private async Task LoadCompanyAsync(Guid? postedDocumentId = null, bool activateSelected = true, bool saveBookingBeforeNavigation = false)
    {
        // The draft is saved before the pane is disabled and the account lists are replaced.
        if (saveBookingBeforeNavigation) await SaveActiveDraftAsync();
        BookingPane.IsEnabled = false;
        // Workspace queries are disposable SQLite reads. Running them away from
        // the UI thread keeps the window responsive.
        var workspace = session is null ? null : new WorkspaceService(new SqliteWorkspaceStore(session.Database));
        // On this early return the booking pane stays disabled and each view is cleared with an
        // empty id or null company.
        if (session is null || Company.SelectedItem is not CompanyInfo company)
        {
            ClearJournal();
            MasterData.SetWorkspace(workspace, Guid.Empty, null);
            AccountsData.SetWorkspace(workspace, Guid.Empty, null);
            ChartConfiguration.SetWorkspace(session?.Database, null);
            Partners.SetWorkspace(session?.Database, null);
            Invoices.SetWorkspace(session?.Database, null);
            Bank.SetWorkspace(session?.Database, null, session?.IsEncrypted ?? false);
            Business.SetWorkspace(session?.Database, null);
            EInvoices.SetWorkspace(session?.Database, null);
            Dunning.SetWorkspace(session?.Database, null);
            Assets.SetWorkspace(session?.Database, null);
            DatevWorkspace.SetWorkspace(session?.Database, null);
            VatWorkspace.SetWorkspace(session?.Database, null);
            foreach (var reports in ReportViews) reports.SetWorkspace(session?.Database, null);
            UpdateOverview(null);
            DocumentArchive.ClearWorkspace();
            ReceiptBatch.ClearWorkspace();
            return;
        }

        // workspace is not null here, because the check above returned when there was no session.
        var snapshot = await Task.Run(() => workspace!.LoadAsync(company.Id));
        var accounts = snapshot.Accounts.Where(account => account.IsActive).ToArray();
        var previousDebit = (Debit.SelectedItem as Account)?.Id;
        var previousCredit = (Credit.SelectedItem as Account)?.Id;

        // Both lists share one array of active accounts. Selections are restored by id, so an
        // account that is now inactive or gone ends up unselected.
        Debit.ItemsSource = Credit.ItemsSource = accounts;
        Debit.SelectedItem = accounts.FirstOrDefault(account => account.Id == previousDebit);
        Credit.SelectedItem = accounts.FirstOrDefault(account => account.Id == previousCredit);

        journalEntries = snapshot.Journal; RefreshJournal();
        // Booking needs at least two active accounts, one for each side.
        BookingPane.IsEnabled = accounts.Length >= 2;
        MasterData.SetWorkspace(workspace, company.Id, snapshot);
        AccountsData.SetWorkspace(workspace, company.Id, snapshot);
        ChartConfiguration.SetWorkspace(session.Database, company);
        Partners.SetWorkspace(session.Database, company);
        Invoices.SetWorkspace(session.Database, company);
        Bank.SetWorkspace(session.Database, company, session.IsEncrypted);
        Business.SetWorkspace(session.Database, company);
        EInvoices.SetWorkspace(session.Database, company);
        Dunning.SetWorkspace(session.Database, company);
        Assets.SetWorkspace(session.Database, company);
        DatevWorkspace.SetWorkspace(session.Database, company);
        VatWorkspace.SetWorkspace(session.Database, company);
        foreach (var reports in ReportViews) reports.SetWorkspace(session.Database, company);
        UpdateOverview(snapshot);

        // Prefer today when it still belongs to an open period. Otherwise
        // default to the first date of the last open period.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // LastOrDefault takes the last open period in snapshot order. Example: January closed,
        // February and March open, today outside both: the default is March's start. If today
        // falls in February, today is used.
        var openPeriod = snapshot.Periods.LastOrDefault(period => !period.IsClosed && !period.YearClosed);
        defaultJournalDate = snapshot.Periods.Any(period => !period.IsClosed && !period.YearClosed && today >= period.StartsOn && today <= period.EndsOn)
            ? today : openPeriod?.StartsOn;
        // The date is filled only when no draft exists and the field is blank, so user input is
        // never overwritten. The value is written in the dd.MM.yyyy form.
        if (!HasBookingDraft() && string.IsNullOrWhiteSpace(BookingDate.Text))
        {
            var defaultDate = defaultJournalDate?.ToString("dd.MM.yyyy", Program.German);
            BookingDate.Text = defaultDate;
            defaultBookingDate = defaultDate;
        }

        // The archive is set up first because the receipt batch below receives its Documents list.
        await DocumentArchive.SetWorkspaceAsync(session.Database, company.Id, snapshot.Journal, postedDocumentId);
        if (OperatingSystem.IsLinux())
            await ReceiptBatch.SetWorkspaceAsync(company.Id, DocumentArchive.Documents, session.IsEncrypted ? session.Database : null);
        // Callers pass false to reload the data without activating the selected tab.
        if (activateSelected)
            await ActivateSelectedTabAsync();
    }
}
