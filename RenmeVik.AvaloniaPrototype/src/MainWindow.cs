/*
 * Drives the booking and journal parts of the main window: the split-booking summary, journal
 * filtering, export and reversal details, moving receipt-batch drafts into the booking form, tab
 * activation, and the busy guard for async actions. Most async handlers go through RunAsync, which
 * locks both panes and turns expected storage errors into a status message. The form's edits for
 * the active batch row are copied back by StoreBatchDraft and saved by SaveActiveDraftAsync before
 * another draft, tab or asset proposal replaces them. This order matters because ClearBooking
 * drops the link to activeBatchDraft.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow
{
    /// <summary>
    /// Runs the split dialog through RunAsync, so a second click while another action is running is
    /// ignored.
    /// </summary>
    private async void EditBookingLines(object? sender, RoutedEventArgs e) =>
        await RunAsync(OpenSplitDialogAsync);

    private void ResetSplitBooking(object? sender, RoutedEventArgs e) => SetSplitLines(null);

    /// <summary>
    /// A null list restores the quick-booking fields. A non-null list hides them and shows the
    /// summary and the UseQuickBooking control; for example, three lines read "Aufteilung · 3
    /// Buchungszeilen".
    /// </summary>
    private void SetSplitLines(IReadOnlyList<RenmeVik.Application.Bookings.OcrBookingDraftLine>? lines)
    {
        splitLines = lines;
        QuickBookingFields.IsVisible = lines == null;
        SplitSummary.IsVisible = UseQuickBooking.IsVisible = lines != null;
        SplitSummary.Text = lines == null ? null : $"Aufteilung · {lines.Count} Buchungszeilen";
    }

    private void FilterJournal(object? sender, TextChangedEventArgs e) => RefreshJournal();
    private void ResetJournalSearch(object? sender, RoutedEventArgs e) => ResetJournalSearch();
    private void ResetJournalSearch()
    {
        // Clears only the filter boxes and does not refresh the list itself; ClearJournal calls
        // RefreshJournal afterwards.
        JournalTo.Text = JournalFrom.Text = JournalTerm.Text = null;
    }

    private void ClearJournal()
    {
        // Entries and the default date are reset before the refresh, so the heading ends up
        // reading "0 von 0".
        journalEntries = [];
        defaultJournalDate = null;
        ResetJournalSearch();
        RefreshJournal();
    }

    private void RefreshJournal()
    {
        // A blank bound counts as valid and open. Text that does not parse, or a from date later
        // than the to date, makes the range invalid, and the list is then shown empty.
        var fromValid = ReadDateFilter(JournalFrom.Text, out var fromDate);
        var toValid = ReadDateFilter(JournalTo.Text, out var toDate);
        var dateRangeValid = fromValid && toValid && (fromDate is null || toDate is null ||
                             fromDate <= toDate);
        // The selected id is taken before ItemsSource is replaced, so the selection is restored
        // below if the entry is still visible, or cleared if it is not.
        var selected = (Journal.SelectedItem as RenmeVik.Application.Workspace.JournalInfo)?.Id;
        var visible = dateRangeValid
            ? RenmeVik.Application.Workspace.JournalSearch.Apply(journalEntries,
                JournalTerm.Text?.Trim() ?? "", fromDate, toDate).ToArray()
            : [];
        JournalFilterStatus.IsVisible = !dateRangeValid;
        // If both dates parse, the only possible fault left is their order, so the order message
        // is chosen. The text is set even while the status is hidden.
        JournalFilterStatus.Text = fromValid && toValid
            ? "Das Bis-Datum muss am oder nach dem Ab-Datum liegen."
            : "Bitte die Datumsgrenzen im Format TT.MM.JJJJ eingeben.";
        Journal.ItemsSource = visible;
        // Export needs a valid range, an open session and a selected company.
        JournalExportButton.IsEnabled = dateRangeValid && session != null
                                        && Company.SelectedItem is RenmeVik.Application.Workspace.CompanyInfo;
        Journal.SelectedItem = visible.FirstOrDefault(entry => entry.Id == selected);
        JournalHeading.Text = $"Buchungsjournal ({visible.Length} von {journalEntries.Count})";
    }

    /// <summary>
    /// Returns false only when text is present but cannot be parsed. Blank text yields true with a
    /// null date, meaning no bound.
    /// </summary>
    private static bool ReadDateFilter(string? text, out DateOnly? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!TryReadDate(text, out var value)) return false;
        date = value;
        return true;
    }

    /// <summary>
    /// Accepts only two-digit day, two-digit month and four-digit year, separated by dots and
    /// parsed with Program.German after trimming. Null text fails.
    /// </summary>
    internal static bool TryReadDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(text?.Trim(), "dd.MM.yyyy", Program.German, DateTimeStyles.None, out date);

    private void SelectJournalEntry(object? sender, SelectionChangedEventArgs e)
    {
        var selected = Journal.SelectedItem is RenmeVik.Application.Workspace.JournalInfo;
        JournalAssignButton.IsEnabled = JournalImportButton.IsEnabled = JournalDetailsButton.IsEnabled = selected;
    }

    private async void ExportJournal(object? sender, RoutedEventArgs args) => await RunAsync(async () =>
    {
        // Exports exactly what the list currently shows. It checks the filter status again, so an
        // invalid range is never exported.
        if (Company.SelectedItem is not RenmeVik.Application.Workspace.CompanyInfo company
            || Journal.ItemsSource is not IReadOnlyList<RenmeVik.Application.Workspace.JournalInfo> entries
            || JournalFilterStatus.IsVisible) return;
        var scope = $"Von {JournalFrom.Text?.Trim()} bis {JournalTo.Text?.Trim()} · Suche {JournalTerm.Text?.Trim()} · {entries.Count} Buchungen · eine Zeile je Buchungsposition · EUR";
        // Builds one row per booking line, so an entry with three lines gives three rows that
        // repeat the entry's header columns. A missing ReversesEntryId becomes a null cell.
        var rows = entries.SelectMany(entry => entry.Lines.Select(line => (IReadOnlyList<object?>)
        [
            entry.Id.ToString(), entry.BookingDate, entry.DocumentNumber, entry.Description,
            entry.Status, entry.ReversesEntryId?.ToString(), line.AccountNumber, line.AccountName,
            line.Debit, line.Credit
        ])).ToArray();
        var table = new RenmeVik.Application.Reports.ExportTable("Buchungsjournal", company.Name,
            scope, ["Buchungs-ID", "Datum", "Beleg", "Buchungstext", "Status", "Storno für ID", "Konto",
                "Kontobezeichnung", "Soll", "Haben"], rows);
        await new ReportOutputWindow(table, "Buchungsjournal").ShowDialog(this);
    });

    private async void OpenJournalDetails(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (session == null || Journal.SelectedItem is not
                RenmeVik.Application.Workspace.JournalInfo selected) return;
        // Looks up the entry this one reverses and any entry that reverses it. The dialog receives
        // the first of these found, checking the original first.
        var originals = DocumentArchive.LinkedOriginals(selected.Id);
        var original = journalEntries.FirstOrDefault(entry => entry.Id == selected.ReversesEntryId);
        var reversal = journalEntries.FirstOrDefault(entry => entry.ReversesEntryId == selected.Id);
        var service = Bookings(session.Database);
        // The callback runs ReverseAsync on the thread pool and hands back the new document
        // number. The dialog returns a string to report, or null when nothing was reversed.
        var window = new JournalDetailsWindow(selected, original ?? reversal, originals,
            DocumentArchive.PreviewOriginalAsync, defaultJournalDate, async (date, number) =>
                (await Task.Run(() => service.ReverseAsync(selected.Id, date, number))).DocumentNumber);
        var message = await window.ShowDialog<string?>(this);
        if (message == null) return;
        var saved = $"Storno {message} für Buchung {selected.DocumentNumber} gespeichert.";
        // The reversal is already saved at this point, so a failed reload still reports success
        // and adds advice to reopen the file.
        try
        {
            await LoadCompanyAsync(null, true);
            SetStatus(saved);
        }
        catch (Exception e) when (RenmeVik.Infrastructure.Persistence.LocalStorageErrors.IsExpected(e))
        {
            SetStatus(saved + " Das Journal konnte nicht neu geladen werden. Bitte die Buchhaltungsdatei erneut öffnen.");
        }
    });

    private void ClearBooking()
    {
        // Also drops activeBatchDraft and the original, so any batch-row edits are lost unless
        // SaveActiveDraftAsync ran first.
        BookingDate.Text = DocumentNumber.Text = Description.Text = Amount.Text = null;
        activeBatchDraft = null;
        SetBookingOriginal(null, null);
        defaultBookingDate = null;
        SetSplitLines(null);
        Debit.SelectedItem = Credit.SelectedItem = null;
    }

    /// <summary>
    /// The date counts as changed only when it differs from defaultBookingDate, with null and empty
    /// treated alike. A prefilled default date on its own is therefore not a draft.
    /// </summary>
    private bool HasBookingDraft() =>
        splitLines != null || bookingOriginalId.HasValue || (BookingDate.Text ?? "") != (defaultBookingDate ?? "")
        || !string.IsNullOrWhiteSpace(DocumentNumber.Text)
        || !string.IsNullOrWhiteSpace(Description.Text) || !string.IsNullOrWhiteSpace(Amount.Text)
        || Debit.SelectedItem != null || Credit.SelectedItem != null;

    private async Task ApplyBookingSuggestion(RenmeVik.Domain.Documents.ReceiptBookingSuggestion suggestion,
        RenmeVik.Application.Documents.DocumentInfo document)
    {
        // Gets or creates the batch row for the document and opens it in the form, so the
        // suggestion is edited as a batch draft.
        var row = await ReceiptBatch.GetOrCreateDraftAsync(document, suggestion);
        await OpenBatchDraft(row);
    }

    private async void SelectTab(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from nested selectors; the reference check limits this
        // to LedgerTabs. Without a session nothing is activated.
        if (ReferenceEquals(e.Source, LedgerTabs) && session != null)
            await RunAsync(ActivateSelectedTabAsync);
    }

    private async Task ActivateSelectedTabAsync()
    {
        if (LedgerTabs.SelectedItem == BatchTab)
        {
            // Copies the form's current edits into the active row before refreshing, so the batch
            // list shows them; this stores them but does not save.
            StoreBatchDraft();
            ReceiptBatch.Refresh();
        }
        else if (LedgerTabs.SelectedItem == ChartTab)
        {
            await ChartConfiguration.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == PartnersTab)
        {
            await Partners.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == InvoicesTab)
        {
            await Invoices.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == BankTab)
        {
            await Bank.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == BusinessTab)
        {
            await Business.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == EInvoicesTab)
        {
            await EInvoices.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == DunningTab)
        {
            await Dunning.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == AssetsTab)
        {
            await Assets.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == DatevTab)
        {
            await DatevWorkspace.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == VatTab)
        {
            await VatWorkspace.ActivateAsync();
        }
        else if (LedgerTabs.SelectedItem == FileTab)
        {
            await RefreshKeyStatusAsync();
        }
    }

    private void QueueOriginals(IReadOnlyList<RenmeVik.Application.Documents.DocumentInfo> documents)
    {
        ReceiptBatch.AddOriginals(documents);
        SelectWorkspaceTab(BatchTab);
        SetStatus("");
    }

    private async Task PrepareReceiptInvoiceAsync(ReceiptDraftRow row)
    {
        // Saves first, even when the row then turns out to lack a document id or draft and the
        // method returns early.
        await SaveActiveDraftAsync();
        if (row.Work.DocumentId is not { } id || row.Draft is not { } draft) return;
        BusinessSections.SelectedItem = BillingSection;
        SelectWorkspaceTab(BusinessTab);
        await Business.OpenReceiptAsync(id, row.Receipt, draft);
    }

    private async Task OpenBatchDraft(ReceiptDraftRow row)
    {
        // Checks the row before saving, so an unusable row leaves the current form untouched.
        if (row.Draft is not { } draft || row.Work.DocumentId is not { } id) return;
        await SaveActiveDraftAsync();
        ShowBookingDraft(draft);
        // Set after ShowBookingDraft, because that method calls ClearBooking, which resets
        // activeBatchDraft.
        activeBatchDraft = row;
        SetBookingOriginal(id, row.FileName);
    }

    private async Task<bool> ApplyAssetDraftAsync(RenmeVik.Application.Assets.AssetProposal proposal)
    {
        // Accounts are taken from the combo lists, so the proposal's accounts must appear among
        // the selectable accounts.
        var debit = Debit.ItemsSource?.OfType<RenmeVik.Domain.Accounts.Account>()
            .FirstOrDefault(account => account.Id == proposal.DebitAccountId);
        var credit = Credit.ItemsSource?.OfType<RenmeVik.Domain.Accounts.Account>()
            .FirstOrDefault(account => account.Id == proposal.CreditAccountId);
        if (Company.SelectedItem is not RenmeVik.Application.Workspace.CompanyInfo company
            || company.Id != proposal.CompanyId || debit == null || credit == null)
            throw new RenmeVik.Domain.DomainValidationException(
                "Mandant und aktive Konten des Anlagenvorschlags müssen unter Buchen verfügbar sein.");
        // Asks only about a manual draft, that is, one with no active batch row; a batch row is
        // saved instead. Declining returns false and changes nothing.
        var keepManualDraft = activeBatchDraft == null && HasBookingDraft()
                                 && !await new ConfirmActionWindow("Buchungsentwurf ersetzen",
                                     "Soll der manuell begonnene Buchungsentwurf durch den Anlagenvorschlag ersetzt werden?",
                                     "Entwurf ersetzen").ShowDialog<bool>(this);
        if (keepManualDraft) return false;
        await SaveActiveDraftAsync();
        ClearBooking();
        BookingDate.Text = proposal.Date.ToString("dd.MM.yyyy", Program.German);
        DocumentNumber.Text = proposal.DocumentNumber;
        Description.Text = proposal.Description;
        // Two decimals in German form, for example 1234.5 becomes "1234,50"; F2 adds no group
        // separator.
        Amount.Text = proposal.Amount.ToString("F2", Program.German);
        Debit.SelectedItem = debit;
        Credit.SelectedItem = credit;
        SelectWorkspaceTab(BookingTab);
        // Posted so that focus is set after the tab switch has been processed.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => BookingDate.Focus());
        return true;
    }

    private Task SaveActiveDraftAsync()
    {
        StoreBatchDraft();
        // With no active row the task has already completed; otherwise the stored edits are saved
        // to the batch.
        return activeBatchDraft is { } row
            ? ReceiptBatch.SaveDraftEditsAsync(row)
            : Task.CompletedTask;
    }

    private void StoreBatchDraft()
    {
        if (activeBatchDraft == null) return;
        // Account ids are null when nothing is selected, and the split lines are kept with the
        // draft.
        activeBatchDraft.Draft = new RenmeVik.Application.Bookings.OcrBookingDraft(
            BookingDate.Text, DocumentNumber.Text, Description.Text, Amount.Text,
            (Debit.SelectedItem as RenmeVik.Domain.Accounts.Account)?.Id,
            (Credit.SelectedItem as RenmeVik.Domain.Accounts.Account)?.Id, splitLines);
    }

    private void DiscardBatchDraft(ReceiptDraftRow row)
    {
        // Clears the form only when the discarded row is the one currently open.
        if (ReferenceEquals(activeBatchDraft, row)) ClearBooking();
    }

    private void ShowBookingDraft(RenmeVik.Application.Bookings.OcrBookingDraft draft)
    {
        // Clearing first prevents fields from a previous draft from surviving. Account ids that
        // are not in the lists leave that selection empty.
        ClearBooking();
        BookingDate.Text = draft.Date;
        DocumentNumber.Text = draft.Number;
        Description.Text = draft.Description;
        Amount.Text = draft.Amount;
        Debit.SelectedItem = Debit.ItemsSource?.OfType<RenmeVik.Domain.Accounts.Account>()
            .FirstOrDefault(account => account.Id == draft.DebitId);
        Credit.SelectedItem = Credit.ItemsSource?.OfType<RenmeVik.Domain.Accounts.Account>()
            .FirstOrDefault(account => account.Id == draft.CreditId);
        SetSplitLines(draft.SplitLines);
        SelectWorkspaceTab(BookingTab);
        SetStatus("OCR-Entwurf geöffnet. Angaben am Original prüfen sowie Buchungstext und Konten ergänzen.");
        Avalonia.Threading.Dispatcher.UIThread.Post(() => BookingDate.Focus());
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while busy is dropped rather than queued. Exceptions other than the expected
        // storage errors propagate after the finally block has unlocked the panes.
        if (busy) return;
        busy = true;
        OpenPane.IsEnabled = LedgerPane.IsEnabled = false;
        SetStatus(BusyMessage);
        try { await action(); }
        catch (Exception e) when (RenmeVik.Infrastructure.Persistence.LocalStorageErrors.IsExpected(e))
        {
            SetStatus(RenmeVik.Infrastructure.Persistence.LocalStorageErrors.Describe(e));
        }
        finally
        {
            // Clears the status only if the action did not set its own message.
            if (StatusLine.Text == BusyMessage) SetStatus("");
            busy = false;
            OpenPane.IsEnabled = LedgerPane.IsEnabled = true;
        }
    }

    private void SetStatus(string message) => StatusLine.Text = message;

    private void UpdateOverview(RenmeVik.Application.Workspace.WorkspaceSnapshot? snapshot)
    {
        OverviewAccounts.Text = (snapshot?.Accounts.Count ?? 0).ToString(Program.German);
        // Counts periods that are open and whose year is not closed; a null snapshot shows zero
        // for every figure.
        OverviewPeriods.Text = (snapshot?.Periods.Count(period => !period.IsClosed && !period.YearClosed) ?? 0)
            .ToString(Program.German);
        OverviewEntries.Text = (snapshot?.Journal.Count ?? 0).ToString(Program.German);
        OverviewFile.Text = session?.FilePath;
    }

    private async void ImportOriginalForDraft(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // An original can be attached by hand only when no batch row is active, because a batch
        // row brings its own original.
        if (activeBatchDraft != null) return;
        if (await DocumentArchive.ImportFromPickerAsync() is { } document)
            SetBookingOriginal(document.DocumentId);
    });

    private async void ChooseOriginalForDraft(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (activeBatchDraft == null && await ChooseArchivedOriginalAsync("Für Entwurf übernehmen") is { } id)
            SetBookingOriginal(id);
    });

    private void ClearOriginalForDraft(object? sender, RoutedEventArgs e)
    {
        // Has the same batch-row guard as import and choose.
        if (activeBatchDraft == null) SetBookingOriginal(null);
    }

    private async void PreviewOriginalForDraft(object? sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var original = FindBookingOriginal();
        if (original is { } document)
            await DocumentArchive.PreviewOriginalAsync(this, document);
    });

    /// <summary>
    /// Searches AvailableOriginals by bookingOriginalId and returns null when nothing matches.
    /// </summary>
    private RenmeVik.Application.Documents.DocumentInfo? FindBookingOriginal() =>
        DocumentArchive.AvailableOriginals.FirstOrDefault(document => document.Id == bookingOriginalId);
}
