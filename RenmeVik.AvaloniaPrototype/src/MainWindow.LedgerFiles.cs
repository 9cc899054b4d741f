/*
 * Runs the ledger-file lifecycle of the main window: choosing paths, opening, creating,
 * converting, switching, backing up, restoring and closing ledger files, plus key export and Linux
 * key remembering, company selection and posting a booking. The event handlers run their work
 * through RunAsync, and file or database calls go through Task.Run so that only control updates
 * happen on the UI thread. The shared `session` field holds the open LedgerFileSession:
 * OpenFileAsync replaces it only after a file has fully loaded, CloseLedger clears it, and most
 * handlers return early while it is null. Switching, closing and changing company first save the
 * active draft with SaveActiveDraftAsync, and switching and closing first ask ConfirmDiscardAsync
 * when unsaved drafts would be lost.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window
{
    #region Bedienhilfe

    /// <summary>
    /// Reads the help text from the application base directory and shows it in a modal window. A
    /// missing or unreadable file makes ReadAllTextAsync throw inside RunAsync, so no window opens.
    /// </summary>
    private Task ShowHelpAsync() => RunAsync(async () =>
    {
        var text = await File.ReadAllTextAsync(Path.Combine(
            AppContext.BaseDirectory, "MelteVio-Linux-Hilfe.txt"));
        await new TextOutputWindow("AlvaVan-Hilfe", text, "")
            .ShowDialog(this);
    });

    #endregion

    #region Datei öffnen

    /// <summary>
    /// Limits the picker to the key-file pattern and writes the chosen path into KeyPath.
    /// </summary>
    private async void ChooseKey(object sender, RoutedEventArgs e)
        => await ChooseFileAsync(KeyPath, "Portable Schlüsseldatei auswählen",
            "*.ledgerkey");

    /// <summary>Öffnet einen Betriebssystem-Dateidialog und übernimmt den lokalen Pfad.</summary>
    private async Task ChooseFileAsync(TextBox target, string title, string pattern)
    {
        await RunAsync(async () =>
        {
            var provider = StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = title,
                FileTypeFilter =
                [
                    new FilePickerFileType(pattern) { Patterns = [pattern] }
                ]
            };
            var files = await provider.OpenFilePickerAsync(options);
            // A cancelled picker returns an empty list, so the target text box keeps its previous
            // value.
            if (files.Count == 0)
            {
                return;
            }

            // Only the first picked item is used, and it is disposed once its path has been read.
            using var file = files[0];
            // TryGetLocalPath yields null for items without a local file-system path. The
            // exception then ends the action and leaves the text box unchanged, which asks the
            // user to type the path instead.
            target.Text = file.TryGetLocalPath()
                ?? throw new ArgumentException(
                    "Bitte eine lokale Datei auswählen oder ihren vollständigen Pfad eingeben.");
        });
    }

    /// <summary>
    /// Builds an open request from the two text boxes. A blank key box becomes a null key path;
    /// otherwise each trimmed path is normalised with its expected extension before opening.
    /// </summary>
    private async void OpenLedger(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        var path = LocalFilePaths.Normalize(LedgerPath.Text?.Trim() ?? string.Empty, ".ledger");
        var key = string.IsNullOrWhiteSpace(KeyPath.Text)
            ? null : LocalFilePaths.Normalize(KeyPath.Text.Trim(), ".ledgerkey");
        return OpenFileAsync(new LedgerOpenRequest(LedgerOpenMode.OpenExisting, path, key, false, null, true));
    });

    #endregion

    #region Datei anlegen, konvertieren, sichern und wiederherstellen

    private async void CreateLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // A null selection means the dialog was cancelled.
        var selection = await new LedgerFileDialog(LedgerFileAction.Create).ShowDialog<LedgerFileSelection?>(this);
        if (selection is null)
        {
            return;
        }
        await OpenFileAsync(new LedgerOpenRequest(
            LedgerOpenMode.CreateNew,
            selection.Destination,
            selection.Key,
            false,
            null,
            selection.Encrypt));
    });

    private async void ConvertLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var selection = await new LedgerFileDialog(LedgerFileAction.ConvertLegacy).ShowDialog<LedgerFileSelection?>(this);
        // For conversion, a selection without a Source counts as a cancel. The legacy source goes
        // in the fifth argument, together with the ConvertLegacyDatabase mode.
        if (selection?.Source is not { } source)
        {
            return;
        }
        await OpenFileAsync(new LedgerOpenRequest(
            LedgerOpenMode.ConvertLegacyDatabase,
            selection.Destination,
            selection.Key,
            false,
            source,
            true));
    });

    private async void RestoreLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // With no file open, the dialog is prefilled from the current path and key boxes. With a
        // file open, it starts empty.
        var selection = await (session is null
            ? new LedgerFileDialog(
                LedgerFileAction.Restore, LedgerPath.Text, KeyPath.Text)
            : new LedgerFileDialog(LedgerFileAction.Restore))
            .ShowDialog<LedgerFileSelection?>(this);
        if (selection?.Source is not { } source)
        {
            return;
        }
        // The backup is restored into a new file at Destination. The restored file is not opened,
        // and the open session is left untouched.
        await Task.Run(() => LedgerFileManager.RestoreCopyAsync(
            source, selection.Key, selection.Destination));
        // The path boxes are overwritten only while no file is open, so the restored copy can then
        // be opened directly. With a session open, those boxes stay on the current file.
        if (session is null)
        {
            LedgerPath.Text = selection.Destination;
            KeyPath.Text = selection.Key;
        }
        SetStatus("Sicherung als neue Datei wiederhergestellt · " + selection.Destination);
    });

    private async void SwitchLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var current = session;
        if (current is null)
        {
            return;
        }
        var selection = await new LedgerFileDialog(LedgerFileAction.Switch)
            .ShowDialog<LedgerFileSelection?>(this);
        if (selection is null)
        {
            return;
        }
        // The same-file check ignores case only on Windows. For example, "A.ledger" and "a.ledger"
        // count as one file there, but as two files elsewhere.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (string.Equals(selection.Destination, current.FilePath, comparison))
        {
            SetStatus("Diese Buchhaltung ist bereits geöffnet.");
            return;
        }
        // The prompt speaks of a successful switch because OpenFileAsync replaces `session` only
        // after the new file has loaded. If the new file fails to open, the current file stays
        // open.
        if (!await ConfirmDiscardAsync(
            "Beim erfolgreichen Dateiwechsel werden ungespeicherte Entwürfe verworfen. Fortfahren?",
            "Datei wechseln"))
        {
            return;
        }
        // The active draft is saved while the old session is still open, before the new file
        // replaces it.
        await SaveActiveDraftAsync();
        await OpenFileAsync(new LedgerOpenRequest(
            LedgerOpenMode.OpenExisting,
            selection.Destination,
            selection.Key,
            false,
            null,
            true));
    });

    private async void BackupLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var current = session;
        if (current is null)
        {
            return;
        }
        // The dialog receives the current file path and its encryption flag to prefill the backup
        // target.
        var selection = await new LedgerFileDialog(
            LedgerFileAction.Backup,
            current.FilePath,
            null,
            current.IsEncrypted).ShowDialog<LedgerFileSelection?>(this);
        if (selection is null)
        {
            return;
        }
        // The active draft is saved before the backup copy is taken.
        await SaveActiveDraftAsync();
        await Task.Run(() => current.BackupAsync(selection.Destination));
        SetStatus("Sicherung erstellt · " + Path.GetFileName(selection.Destination));
    });

    private async void ExportLedgerKey(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var current = session;
        // Only encrypted sessions have a key to export. A null session also returns here, because
        // null is not equal to true.
        if (current?.IsEncrypted != true)
        {
            return;
        }
        var selection = await new LedgerFileDialog(
                LedgerFileAction.ExportKey, current.FilePath, null, true)
            .ShowDialog<LedgerFileSelection?>(this);
        if (selection is null)
        {
            return;
        }
        await Task.Run(() => current.ExportKeyAsync(selection.Destination));
        SetStatus("Schlüssel exportiert · " + Path.GetFileName(selection.Destination));
    });

    private async void OpenKeyCatalog(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The key catalogue is offered only on Linux. Its store gets the open file's path, or null
        // when no file is open.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        var current = session;
        var service = new KeyCatalogService(
            new LinuxLedgerKeyStore(current?.FilePath));
        var selected = await new KeyCatalogWindow(
                service, current is null)
            .ShowDialog<string?>(this);
        // A chosen file replaces the ledger path and clears the key path, so the next open relies
        // on the catalogue entry rather than a key file.
        if (selected is not null)
        {
            LedgerPath.Text = selected;
            KeyPath.Text = null;
            SetStatus("Datei aus der Schlüsselverwaltung ausgewählt.");
        }
        // The catalogue may have changed whether the open file's key is remembered, so the button
        // text is read again.
        if (current is not null)
        {
            await RefreshKeyStatusAsync();
        }
    });

    private async void ToggleRememberedKey(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!OperatingSystem.IsLinux() || session is not { IsEncrypted: true } current)
        {
            return;
        }
        // The remembered state is read inside Task.Run, off the UI thread, and then inverted to
        // choose the action.
        var remembered = await Task.Run(() => current.IsKeyRemembered);
        var remember = !remembered;
        // Only removal asks for confirmation, because afterwards the file can be opened only with
        // the portable key file. Storing a key needs no prompt.
        if (!remember)
        {
            var confirmed = await new ConfirmActionWindow(
                    "Schlüsselzuordnung entfernen",
                    "Soll der hinterlegte Schlüssel aus dem Desktop-Schlüsselbund entfernt werden? Zum erneuten Öffnen brauchst du die portable Schlüsseldatei.",
                    "Zuordnung entfernen")
                .ShowDialog<bool>(this);
            if (!confirmed)
            {
                return;
            }
        }
        await Task.Run(() => current.RememberKeyAsync(remember));
        await RefreshKeyStatusAsync();
        SetStatus(remember
            ? "Schlüssel im Desktop-Schlüsselbund gespeichert."
            : "Zuordnung aus dem Desktop-Schlüsselbund entfernt.");
    });

    /// <summary>
    /// Sets the toggle button's text from the actual remembered state. It does nothing off Linux or
    /// for unencrypted or missing sessions.
    /// </summary>
    private async Task RefreshKeyStatusAsync()
    {
        if (!OperatingSystem.IsLinux() || session is not { IsEncrypted: true } current)
        {
            return;
        }
        var remembered = await Task.Run(() => current.IsKeyRemembered);
        RememberKeyButton.Content = remembered
            ? "Hinterlegten Schlüssel entfernen …"
            : "Schlüssel auf diesem PC merken";
    }

    /// <summary>
    /// Opens or creates the file and loads its company list on a worker thread. Only after both
    /// succeed does it swap the session in and rebuild the window around it.
    /// </summary>
    private async Task OpenFileAsync(LedgerOpenRequest request)
    {
        var opened = await Task.Run(async () =>
        {
            // The result is cast to LedgerFileSession, and any other session type throws here,
            // before anything has changed.
            var candidate = (LedgerFileSession)await files.OpenAsync(request);
            // If reading companies fails, the freshly opened candidate is disposed and the error
            // is rethrown. The previous session stays active.
            try
            {
                var workspace = new WorkspaceService(
                    new SqliteWorkspaceStore(candidate.Database));
                return (candidate, Companies: await workspace.GetCompaniesAsync());
            }
            catch
            {
                candidate.Dispose();
                throw;
            }
        });
        // The previous session is disposed only after the new one is in place. ResetWorkspace then
        // detaches every view that was still bound to the old database.
        var previous = session;
        session = opened.candidate;
        if (previous is not null)
        {
            previous.Dispose();
            ResetWorkspace();
        }
        LedgerPath.Text = session.FilePath;
        // The key box shows the request's key path, which is null when the file was opened without
        // a key file.
        KeyPath.Text = request.KeyFilePath;
        ActiveLedgerPath.Text = session.FilePath;
        ActiveKeyFingerprint.Text = session.IsEncrypted
            ? "Verschlüsselt · Schlüsselfingerabdruck " + session.KeyFingerprint
            : "Unverschlüsselt · Datei und Sicherungen sind ohne Schlüssel lesbar.";
        RememberKeyButton.IsVisible = ExportKeyButton.IsVisible = session.IsEncrypted;
        // The button is reset to its default text here. Only RefreshKeyStatusAsync reads the real
        // remembered state.
        RememberKeyButton.Content = "Schlüssel auf diesem PC merken";
        ShowBackupPath(OpeningBackup, "Öffnungssicherung", session.OpeningBackupPath);
        ShowBackupPath(UpgradeBackup, "Sicherung vor dem Datei-Upgrade", session.UpgradeBackupPath);
        Company.ItemsSource = opened.Companies;
        // An empty company list leaves the selection at -1, meaning nothing is selected.
        Company.SelectedIndex = opened.Companies.Count == 0 ? -1 : 0;
        OpenPane.IsVisible = false;
        LedgerPane.IsVisible = true;
        // Tab activation is deferred until the tab below has been chosen.
        await LoadCompanyAsync(activateSelected: false);
        // Tab choice works like this. With no companies, the master-data tab opens. Otherwise
        // StartupTab wins when it is set. If not, the batch tab opens when it is visible and holds
        // drafts, and else DefaultTab opens.
        var defaultTab = opened.Companies.Count == 0
            ? MasterDataTab
            : StartupTab ?? (BatchTab.IsVisible && ReceiptBatch.HasDrafts
                ? BatchTab
                : DefaultTab);
        SelectWorkspaceTab(defaultTab);
        await ActivateSelectedTabAsync();
        var encryption = session.IsEncrypted ? "Verschlüsselte" : "Unverschlüsselte";
        // Create and convert modes get their own messages, and any other mode reports the opened
        // file name.
        var message = request.Mode switch
        {
            LedgerOpenMode.CreateNew => encryption + " Buchhaltung angelegt.",
            LedgerOpenMode.ConvertLegacyDatabase =>
                "Bisherige .db-Datei in eine neue verschlüsselte Buchhaltung übernommen.",
            _ => encryption + " Buchhaltung geöffnet · " + Path.GetFileName(request.LedgerPath)
        };
        SetStatus(message);
        // The last-opened path is persisted only on Linux and only when it changed, using a `with`
        // copy of the preferences record.
        if (OperatingSystem.IsLinux() && preferences.LastLedgerPath != session.FilePath)
        {
            SavePreferences(preferences with { LastLedgerPath = session.FilePath });
        }
    }

    /// <summary>
    /// A null path hides the label and clears its text.
    /// </summary>
    private static void ShowBackupPath(SelectableTextBlock label, string title, string? path)
    {
        label.IsVisible = path is not null;
        label.Text = path is null ? null : title + " · " + path;
    }

    /// <summary>
    /// Closing takes two passes. The first cancels the close, confirms, and saves the draft. The
    /// second pass, posted afterwards, sees closingAfterDraftSave and lets the window close.
    /// </summary>
    private async void CloseWindow(object? sender, WindowClosingEventArgs e)
    {
        if (closingAfterDraftSave)
        {
            return;
        }
        // While another action is running, the close is refused outright.
        if (busy)
        {
            e.Cancel = true;
            return;
        }
        if (session is null)
        {
            return;
        }
        // Cancel must be set before the first await: the closing event reads it as soon as this
        // async void handler returns to its caller.
        e.Cancel = true;
        await RunAsync(async () =>
        {
            if (!await ConfirmDiscardAsync(
                "Beim Schließen werden ungespeicherte Entwürfe verworfen. Fortfahren?",
                "Programm schließen"))
            {
                return;
            }
            await SaveActiveDraftAsync();
            closingAfterDraftSave = true;
        });
        // The flag is true only when the user confirmed and the draft saved without error. Posting
        // Close re-enters this handler, which then returns at the first check.
        if (closingAfterDraftSave)
        {
            Dispatcher.UIThread.Post(Close);
        }
    }

    private async void CloseLedger(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!await ConfirmDiscardAsync(
            "Beim Schließen werden ungespeicherte Entwürfe verworfen. Fortfahren?",
            "Datei schließen"))
        {
            return;
        }
        await SaveActiveDraftAsync();
        // The session is disposed before the workspace views are reset and the open pane is shown
        // again.
        session?.Dispose();
        session = null;
        ResetWorkspace();
        ActiveLedgerPath.Text = ActiveKeyFingerprint.Text = null;
        LedgerPane.IsVisible = false;
        OpenPane.IsVisible = true;
        SetStatus("Buchhaltung geschlossen.");
        LedgerPath.Focus();
    });

    /// <summary>
    /// Returns true without asking unless one of two cases holds: a booking draft exists that is
    /// not part of a batch draft, or an unencrypted open file has receipt-batch drafts. For
    /// example, an unencrypted session with batch drafts shows the dialog, while an encrypted one
    /// with the same drafts does not.
    /// </summary>
    private Task<bool> ConfirmDiscardAsync(string text, string action) =>
        !(activeBatchDraft is null && HasBookingDraft()) &&
            (session is null || session.IsEncrypted || !ReceiptBatch.HasDrafts)
        ? Task.FromResult(true)
        : new ConfirmActionWindow(action, text, action).ShowDialog<bool>(this);

    /// <summary>
    /// Unbinds every workspace view, report and data grid from the database and returns the booking
    /// pane to a disabled, empty state.
    /// </summary>
    private void ResetWorkspace()
    {
        Company.ItemsSource = null;
        MasterData.SetWorkspace(null, default);
        AccountsData.SetWorkspace(null, default);
        ChartConfiguration.SetWorkspace(null, null);
        Partners.SetWorkspace(null, null);
        Invoices.SetWorkspace(null, null);
        Bank.SetWorkspace(null, null, false);
        Business.SetWorkspace(null, null);
        EInvoices.SetWorkspace(null, null);
        Dunning.SetWorkspace(null, null);
        Assets.SetWorkspace(null, null);
        DatevWorkspace.SetWorkspace(null, null);
        VatWorkspace.SetWorkspace(null, null);
        foreach (var report in ReportViews)
        {
            report.SetWorkspace(null, null);
        }
        UpdateOverview(null);
        ClearJournal();
        DocumentArchive.ClearWorkspace();
        ReceiptBatch.ClearWorkspace();
        LedgerTabs.SelectedItem = DefaultTab;
        Debit.ItemsSource = Credit.ItemsSource = null;
        BookingPane.IsEnabled = false;
        ClearBooking();
    }

    #endregion

    #region Mandanten

    /// <summary>
    /// Ignored while busy or when no file is open.
    /// </summary>
    private async void SelectCompany(object? sender, SelectionChangedEventArgs e)
    {
        if (busy || session is null)
        {
            return;
        }
        // Capture the item the user leaves; the selection returns to it
        // if the dirty draft cannot be saved safely.
        var previous = e.RemovedItems.OfType<CompanyInfo>().FirstOrDefault();
        await RunAsync(async () =>
        {
            try
            {
                await SaveActiveDraftAsync();
            }
            catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
            {
                // Only expected storage errors restore the previous company before rethrowing.
                // Other exceptions propagate without restoring the selection.
                Company.SelectedItem = previous;
                throw;
            }
            // The booking form, journal, batch and archive are cleared only after the draft was
            // saved, and then the new company is loaded.
            ClearBooking();
            ClearJournal();
            ReceiptBatch.ClearWorkspace();
            DocumentArchive.ClearWorkspace();
            await LoadCompanyAsync();
        });
    }

    /// <summary>
    /// Does nothing without an open LedgerFileSession. The draft is saved before the new company
    /// takes the selection.
    /// </summary>
    private async Task CreateCompanyAsync(string name)
    {
        if (session is not LedgerFileSession ledgerSession)
        {
            return;
        }
        await SaveActiveDraftAsync();
        var workspace = new WorkspaceService(new SqliteWorkspaceStore(ledgerSession.Database));
        // Creates the company and reloads the full list in one background call, so the new item is
        // an element of the list it is then selected from.
        var created = await Task.Run(async () =>
        {
            var result = await workspace.CreateCompanyAsync(name);
            return (Created: result, Companies: await workspace.GetCompaniesAsync());
        });
        ClearBooking();
        ClearJournal();
        Company.ItemsSource = created.Companies;
        Company.SelectedItem = created.Created;
        await LoadCompanyAsync();
        SetStatus("Mandant angelegt · " + created.Created.Name);
    }
    #endregion

    #region Erfassung

    private async void PostBooking(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (session is not LedgerFileSession ledgerSession ||
            Company.SelectedItem is not CompanyInfo company)
        {
            return;
        }
        // The date must parse in the DD.MM.YYYY form. Otherwise a validation error is raised
        // before anything is written.
        if (!TryReadDate(BookingDate.Text, out var entryDate))
        {
            throw new DomainValidationException("Bitte das Buchungsdatum im Format TT.MM.JJJJ eingeben.");
        }
        // bookingOriginalId links the booking to an original document and is null when there is
        // none.
        var documentId = bookingOriginalId;
        // Split lines are used when a split exists; otherwise the quick debit and credit pair is
        // built.
        var lines = splitLines is null ? BuildQuickLines() : BookingSplitWindow.BuildLines(splitLines);
        var command = new CreateBookingCommand(
            company.Id,
            entryDate,
            DocumentNumber.Text ?? string.Empty,
            Description.Text ?? string.Empty,
            lines,
            documentId,
            activeBatchDraft?.SavedVersion);
        var service = Bookings(ledgerSession.Database);
        var entry = await Task.Run(() => service.PostAsync(command));
        // The batch draft is finished with the document number the booking received.
        activeBatchDraft?.Finish(entry.DocumentNumber);
        ClearBooking();
        var saved = documentId is null
            ? "Buchung " + entry.DocumentNumber + " gespeichert."
            : "Buchung " + entry.DocumentNumber + " gespeichert und Originalbeleg zugeordnet.";
        // The booking is already stored at this point, so a failed journal reload is reported in
        // the status text instead of failing the action.
        try
        {
            await LoadCompanyAsync(documentId);
            SetStatus(saved);
        }
        catch (Exception exception) when (LocalStorageErrors.IsExpected(exception))
        {
            SetStatus(saved + " Das Journal konnte nicht neu geladen werden. Bitte die Buchhaltungsdatei erneut öffnen.");
        }
    });

    /// <summary>
    /// Builds a fresh BookingService over the given database for each call. The string is passed to
    /// the journal store as given.
    /// </summary>
    private static BookingService Bookings(LocalLedgerDatabase database) => new(
        new SqliteAccountCatalog(database),
        new SqliteBookingPeriodGate(database),
        new SqliteJournalStore(database, "MelteVio Avalonia"));

    /// <summary>
    /// Returns null without a company or booking draft. Unlike PostBooking, it reads the date with
    /// RequiredDate and leaves the document id and version empty.
    /// </summary>
    private CreateBookingCommand? ReadBookingTemplate()
    {
        if (Company.SelectedItem is not CompanyInfo company || !HasBookingDraft())
        {
            return null;
        }
        var entryDate = LedgerOperationWindow.RequiredDate(BookingDate.Text, "Buchungsdatum");
        var lines = splitLines is null ? BuildQuickLines() : BookingSplitWindow.BuildLines(splitLines);
        return new CreateBookingCommand(
            company.Id,
            entryDate,
            DocumentNumber.Text ?? string.Empty,
            Description.Text ?? string.Empty,
            lines,
            null,
            null);
    }

    /// <summary>
    /// Builds one balanced pair from the quick fields. For example, 12.50 from a debit account to a
    /// different credit account gives (debit, 12.50, 0) and (credit, 0, 12.50). Choosing the same
    /// account twice, or entering an amount of zero or less, throws a validation error.
    /// </summary>
    private IReadOnlyList<JournalLine> BuildQuickLines()
    {
        if (Debit.SelectedItem is not Account debit ||
            Credit.SelectedItem is not Account credit ||
            debit.Id == credit.Id)
        {
            throw new DomainValidationException("Bitte zwei unterschiedliche aktive Konten wählen.");
        }
        var amount = BookingSplitWindow.ReadAmount(Amount.Text);
        if (amount <= 0m)
        {
            throw new DomainValidationException("Bitte einen positiven Eurobetrag eingeben.");
        }
        return [new JournalLine(debit.Id, amount, 0m), new JournalLine(credit.Id, 0m, amount)];
    }

    #endregion
}
