/*
 * Drives a banking screen that loads one company's bank data, previews and imports statement
 * files, and matches imported movements to posted journal entries with optional open-item payments
 * or undoes such matches. The flow is load, choose account and date range, then select an entry to
 * fill the journal, invoice, payment and history lists. All writes go through the injected run
 * wrapper and end with a full reload that restores the previous account and entry selection. A
 * filling flag suppresses setter side effects during programmatic updates. Any pending preview or
 * the dirty flag counts as unsaved input, which blocks or confirms navigation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Invoices;
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed class BankingViewModel : ObservableObject
{
    private readonly BankService service;
    private readonly IBankDialogs dialogs;
    private readonly IUserInteraction interaction;
    /// <summary>
    /// Wrapper that executes an async operation and receives the status text to report after it
    /// completes; every load, preview, import, match and undo goes through it.
    /// </summary>
    private readonly Func<Func<Task>, string, Task> run;
    /// <summary>
    /// Checked by every command's enabled state, so an external busy or not-ready condition
    /// disables the whole screen.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// Called after a match or undo, because both can change invoice payments shown elsewhere;
    /// defaults to a no-op.
    /// </summary>
    private readonly Action invalidateInvoices;
    private RenmeVik.Application.Workspace.CompanyInfo? company;
    private BankCatalog? data;
    private BankPreview? preview;
    /// <summary>
    /// While filling is true, setters store values without marking input dirty, resetting
    /// dependents or filtering. Dirty records user edits to the match inputs and, together with a
    /// pending preview, makes HasChanges true.
    /// </summary>
    private bool filling, dirty;
    private BankAccountChoice? account;
    private BankEntryItem? entry;
    private BankJournalChoice? journal;
    private BankInvoiceChoice? invoice;
    private BankPaymentChoice? payment;
    private BankHistoryItem? history;
    public RenmeVik.Domain.Business.CsvProfile? CsvProfile { get; set; }
    /// <summary>
    /// Optional source for the CSV profile list; when unset, LoadAsync leaves CsvProfiles empty.
    /// </summary>
    private Func<Task<IReadOnlyList<RenmeVik.Domain.Business.CsvProfile>>>? profileLoader;
    public void ConfigureProfiles(Func<Task<IReadOnlyList<RenmeVik.Domain.Business.CsvProfile>>> loader) => profileLoader = loader;
    public ObservableCollection<RenmeVik.Domain.Business.CsvProfile> CsvProfiles { get; } = [];
    private string amount = "", note = "", undoDate = "", from = "", to = "", info = "", source = "";

    public ObservableCollection<BankAccountChoice> Accounts { get; } = [];
    public ObservableCollection<BankEntryItem> Entries { get; } = [];
    public ObservableCollection<BankPreviewItem> PreviewRows { get; } = [];
    public ObservableCollection<BankJournalChoice> Journals { get; } = [];
    public ObservableCollection<BankInvoiceChoice> Invoices { get; } = [];
    public ObservableCollection<BankPaymentChoice> Payments { get; } = [];
    public ObservableCollection<BankHistoryItem> History { get; } = [];
    public string Reconciliation { get; private set; } = "";

    public BankingViewModel(BankService service, IBankDialogs dialogs, IUserInteraction interaction, Func<Func<Task>, string, Task> run, Func<bool> ready, Action? invalidateInvoices = null)
    {
        this.service = service; this.dialogs = dialogs; this.interaction = interaction; this.run = run; this.ready = ready; this.invalidateInvoices = invalidateInvoices ?? (() => { });
        // With CsvProfile null, PreviewAsync uses the default parser instead of a mapped profile;
        // the profile cannot be cleared while a preview is open.
        ResetProfileCommand = new(() => { CsvProfile = null; Changed(nameof(CsvProfile)); return Task.CompletedTask; }, () => ready() && preview is null);
        LoadCommand = new(() => ConfirmDiscard() ? run(LoadAsync, "Bankdaten geladen.") : Task.CompletedTask, () => service is not null && company is not null && ready());
        PreviewCommand = new(PreviewAsync, () => Enabled() && Account is not null && dialogs is not null);
        // Import stays disabled when every movement is already stored: 5 movements with 5
        // duplicate references gives 5 < 5, false.
        ImportCommand = new(ImportAsync, () => Enabled() && preview is not null && preview.DuplicateReferences.Count < preview.Statement.Movements.Count);
        MatchCommand = new(MatchAsync, () => Enabled() && preview is null && SelectedEntry is not null && Journal is not null);
        // Undo is offered only for a history item that is not itself an undo and whose match is
        // still in the active set computed from the history.
        UndoCommand = new(UndoAsync, () => Enabled() && preview is null && SelectedHistory is { Match.Undo: false } item && data is not null && BankRules.Active(data.History).Any(x => x.Id == item.Match.Id));
        // Clearing invoice and payment under filling avoids their setters' side effects, then
        // marks the input dirty by hand.
        ResetAllocationCommand = new(() => { filling = true; invoice = null; payment = null; Changed(nameof(Invoice)); Changed(nameof(Payment)); filling = false; dirty = true; RefreshCommands(); return Task.CompletedTask; }, () => Enabled() && preview is null);
    }
    private bool Enabled() => service is not null && company is not null && ready();

    public UiCommand LoadCommand { get; }
    public UiCommand ResetProfileCommand { get; }
    public UiCommand PreviewCommand { get; }
    public UiCommand ImportCommand { get; }
    public UiCommand MatchCommand { get; }
    public UiCommand UndoCommand { get; }
    public UiCommand ResetAllocationCommand { get; }
    public string CompanyName => company?.Name ?? "Kein Mandant";
    public bool HasChanges => preview is not null || dirty;
    public bool CanChoose => preview is null && ready();
    public string Info { get => info; private set => Set(ref info, value); }
    public string Source { get => source; private set => Set(ref source, value); }
    /// <summary>
    /// New movements are total minus duplicates, e.g. 12 parsed with 3 duplicates reports 9 new.
    /// </summary>
    public string PreviewInfo => preview is null ? "Keine Importvorschau." : $"{preview.FileName} · {preview.Statement.Format}\nKontokennung: {preview.Statement.ExternalAccount}\n{preview.Statement.Movements.Count - preview.DuplicateReferences.Count} neue Umsätze, {preview.DuplicateReferences.Count} identische vorhandene Umsätze.\nSHA-256: {preview.Sha256}\nAuszugssaldo Anfang: {preview.Statement.Opening:G29} · Ende: {preview.Statement.Closing:G29} (leer = nicht geliefert)\nKontokennung, gewähltes Journalbankkonto und Mandant selbst prüfen. Übernahme erzeugt keine Buchung.";
    public BankAccountChoice? Account
    {
        get => account;
        set
        {
            if (account?.Id == value?.Id) return;
            // A user change is refused while a preview is open or when discarding is declined;
            // raising Changed without storing makes a bound control snap back to the old account.
            if (!filling && (!CanChoose || !ConfirmDiscard())) { Changed(nameof(Account)); return; }
            // A real account change drops the current match inputs and re-filters the entries for
            // the new account.
            account = value; Changed(nameof(Account)); if (!filling) { ResetMatch(); Filter(); } RefreshCommands();
        }
    }
    /// <summary>
    /// Same guard as Account; an accepted selection repopulates all match lists through
    /// SelectEntry.
    /// </summary>
    public BankEntryItem? SelectedEntry { get => entry; set { if (entry?.Entry.Id == value?.Entry.Id) return; if (!filling && (!CanChoose || !ConfirmDiscard())) { Changed(nameof(SelectedEntry)); return; } entry = value; Changed(nameof(SelectedEntry)); if (!filling) SelectEntry(); } }
    /// <summary>
    /// A new journal invalidates any chosen invoice or payment, since payment choices depend on the
    /// journal.
    /// </summary>
    public BankJournalChoice? Journal { get => journal; set { if (Set(ref journal, value) && !filling) { dirty = true; invoice = null; payment = null; Changed(nameof(Invoice)); Changed(nameof(Payment)); FillPaymentChoices(); RefreshCommands(); } } }
    /// <summary>
    /// Invoice and Payment are mutually exclusive: choosing a new invoice allocation clears an
    /// existing payment.
    /// </summary>
    public BankInvoiceChoice? Invoice { get => invoice; set { if (Set(ref invoice, value) && !filling) { dirty = true; if (value is not null) { payment = null; Changed(nameof(Payment)); } RefreshCommands(); } } }
    /// <summary>
    /// Picking an existing payment clears the invoice and copies that payment's amount into Amount
    /// in German format, e.g. 1234.5 becomes "1234,50"; an entry with an empty Guid keeps the typed
    /// amount.
    /// </summary>
    public BankPaymentChoice? Payment { get => payment; set { if (Set(ref payment, value) && !filling) { dirty = true; if (value is not null) { invoice = null; Changed(nameof(Invoice)); Amount = value.Id == Guid.Empty ? Amount : data!.Invoices.Events.Single(x => x.Id == value.Id).Amount.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")); } RefreshCommands(); } } }
    /// <summary>
    /// The undo date is written to the field directly, so selecting history does not mark input
    /// dirty.
    /// </summary>
    public BankHistoryItem? SelectedHistory { get => history; set { if (Set(ref history, value)) { if (value is not null) { undoDate = value.Date.ToString("yyyy-MM-dd"); Changed(nameof(UndoDate)); } RefreshCommands(); } } }
    public string Amount { get => amount; set { if (Set(ref amount, value) && !filling) { dirty = true; RefreshCommands(); } } }
    public string Note { get => note; set { if (Set(ref note, value) && !filling) { dirty = true; RefreshCommands(); } } }
    public string UndoDate { get => undoDate; set { if (Set(ref undoDate, value) && !filling) { dirty = true; RefreshCommands(); } } }
    /// <summary>
    /// While a preview or dirty input exists, the date range cannot change; the re-raised
    /// notification restores the old text in the view.
    /// </summary>
    public string From { get => from; set { if (!filling && HasChanges) { Changed(nameof(From)); return; } if (Set(ref from, value) && !filling) Filter(); } }
    public string To { get => to; set { if (!filling && HasChanges) { Changed(nameof(To)); return; } if (Set(ref to, value) && !filling) Filter(); } }
    public bool ConfirmDiscard() => !HasChanges || interaction.Confirm("Noch nicht übernommene Bankvorschau / Zuordnungseingaben verwerfen?");
    /// <summary>
    /// Switching to the same company id does nothing; otherwise every loaded list, selection and
    /// text is cleared until the next load.
    /// </summary>
    public void SetCompany(RenmeVik.Application.Workspace.CompanyInfo? value) { if (company?.Id == value?.Id) return; company = value; data = null; preview = null; filling = true; account = null; Accounts.Clear(); from = to = ""; filling = false; ResetMatch(); Entries.Clear(); PreviewRows.Clear(); Info = ""; Source = ""; Reconciliation = ""; Changed(nameof(Reconciliation)); Changed(nameof(Account)); Changed(nameof(CompanyName)); Changed(nameof(From)); Changed(nameof(To)); Changed(nameof(PreviewInfo)); RefreshCommands(); }
    /// <summary>
    /// Skips the load while unsaved preview or match input exists, so that input is not lost.
    /// </summary>
    public Task EnsureLoadedAsync() => HasChanges ? Task.CompletedTask : LoadAsync();
    public async Task LoadAsync()
    {
        // Account and entry ids are remembered before clearing so the same selection can be
        // restored after reloading.
        var accountId = account?.Id; var entryId = entry?.Entry.Id; preview = null; data = null; PreviewRows.Clear(); Source = ""; ResetMatch(); Entries.Clear(); Accounts.Clear(); account = null; Changed(nameof(Account)); Reconciliation = ""; Changed(nameof(Reconciliation)); Changed(nameof(PreviewInfo));
        if (service is null || company is null) return;
        // Filling stays on while lists and the date range are rebuilt, so the setters do not
        // filter or reset on each step.
        data = await Task.Run(() => service.LoadAsync(company.Id)); filling = true;
        CsvProfiles.Clear(); if (profileLoader is not null) foreach (var y in await profileLoader()) CsvProfiles.Add(y);
        // Bank account candidates are active asset accounts that are not assigned as a partner's
        // personal account.
        foreach (var b in data.Invoices.Accounts.Where(a => a.IsActive && a.Type == RenmeVik.Domain.Accounts.AccountType.Asset && !data.Invoices.Partners.PersonalAccounts.Any(p => p.AccountId == a.Id))) Accounts.Add(new(b.Id, b.Number + " · " + b.Name));
        // The range defaults to the earliest and latest booking dates only when both bounds are
        // empty; a user range survives reloads.
        account = Accounts.FirstOrDefault(x => x.Id == accountId) ?? Accounts.FirstOrDefault(); Changed(nameof(Account)); if (from.Length == 0 && to.Length == 0 && data.Entries.Count > 0) { from = data.Entries.Min(x => x.Movement.BookingDate).ToString("yyyy-MM-dd"); to = data.Entries.Max(x => x.Movement.BookingDate).ToString("yyyy-MM-dd"); Changed(nameof(From)); Changed(nameof(To)); }
        // Filtering clears the entry selection, so the remembered entry is restored afterwards if
        // it is still within the filtered rows.
        filling = false; Filter(); var restored = Entries.FirstOrDefault(x => x.Entry.Id == entryId); if (restored is not null) { entry = restored; Changed(nameof(SelectedEntry)); SelectEntry(); } RefreshCommands();
    }
    private void Filter()
    {
        // Any previous match input is dropped because the entry list is rebuilt.
        Entries.Clear(); ResetMatch(); Source = ""; Reconciliation = "";
        try
        {
            // An empty bound means unbounded; a malformed date throws FormatException, which is
            // handled below together with an inverted range.
            var start = from.Length == 0 ? DateOnly.MinValue : DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var end = to.Length == 0 ? DateOnly.MaxValue : DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (start > end) throw new FormatException();
            if (data is not null && account is not null)
            {
                var active = BankRules.Active(data.History);
                var rows = data.Entries.Where(x => x.AccountId == account.Id && x.Movement.BookingDate >= start && x.Movement.BookingDate <= end).ToArray();
                // Remaining is the absolute movement amount minus active match amounts, e.g. a
                // -120.00 movement with 50.00 matched leaves 70.00.
                foreach (var x in rows) Entries.Add(new BankEntryItem(x, Math.Abs(x.Movement.Amount) - active.Where(m => m.MovementId == x.Id).Sum(m => m.Amount)));
                // Posted journal lines on this account in the range, as debit minus credit;
                // reversals and their originals both count, so they cancel each other out.
                var journalSigned = data.Invoices.Journal.Where(x => x.Journal.Posted && x.Journal.Date >= start && x.Journal.Date <= end).Sum(x => x.Journal.Lines.Where(l => l.AccountId == account.Id).Sum(l => l.Debit - l.Credit));
                var importedSigned = rows.Sum(x => x.Movement.Amount);
                // Positive difference means imported movements exceed journal movements for the
                // period.
                Reconciliation = $"Zeitraum {start:yyyy-MM-dd} bis {end:yyyy-MM-dd} · Importierte Bewegungen: {importedSigned:0.00} EUR · Journalbewegungen inkl. Stornos: {journalSigned:0.00} EUR · Differenz: {importedSigned - journalSigned:0.00} EUR\nNoch nicht zugeordnet (Beträge absolut): {Entries.Sum(x => x.Remaining):0.00} EUR. Bewegungsvergleich, kein bestätigter Kontosaldo; fehlende Auszüge können nicht erkannt werden.";
            }
        }
        catch (FormatException) { Reconciliation = "Zeitraum ungültig: yyyy-MM-dd, Beginn nicht nach Ende. Keine alte Auswertung angezeigt."; }
        // On a bad range, Entries stays empty and only the error text is shown.
        Changed(nameof(Reconciliation)); RefreshCommands();
    }
    /// <summary>
    /// Writes fields under filling and then raises notifications for all of them, so bound controls
    /// clear without triggering setter logic; the cleared input is no longer dirty.
    /// </summary>
    private void ResetMatch() { filling = true; entry = null; journal = null; invoice = null; payment = null; history = null; amount = note = undoDate = ""; Journals.Clear(); Invoices.Clear(); Payments.Clear(); History.Clear(); dirty = false; filling = false; foreach (var x in new[] { nameof(SelectedEntry), nameof(Journal), nameof(Invoice), nameof(Payment), nameof(SelectedHistory), nameof(Amount), nameof(Note), nameof(UndoDate) }) Changed(x); RefreshCommands(); }
    private void SelectEntry()
    {
        // ResetMatch clears entry, so it is saved first and put back.
        var e = entry; ResetMatch(); entry = e; Changed(nameof(SelectedEntry)); if (data is null || entry is null) return;
        // Defaults are written under filling so prefilled amount and undo date do not count as
        // user changes.
        filling = true; Amount = entry.Remaining.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")); UndoDate = entry.Date.ToString("yyyy-MM-dd");
        // Journal candidates share the booking date, are posted, neither reversed nor a reversal,
        // and touch the bank account on the matching side: incoming money (amount > 0) needs a
        // debit, outgoing a credit.
        foreach (var x in data.Invoices.Journal.Where(x => x.Journal.Date == entry.Date && x.Journal.Posted && !x.Journal.Reversed && !x.Journal.ReversesId.HasValue && x.Journal.Lines.Any(l => l.AccountId == entry.Entry.AccountId && (entry.Amount > 0 ? l.Debit : l.Credit) > 0))) Journals.Add(new(x.Journal.Id, x.Label));
        var projection = data.Invoices.Invoices.Select(x => InvoiceRules.Project(x, data.Invoices.Events, DateOnly.MaxValue));
        // Only open, non-voided invoices whose direction fits the movement are listed: debit
        // invoices for incoming money, others for outgoing.
        foreach (var i in projection.Where(x => x.Remaining > 0 && !x.Voided && x.Invoice.IsDebit == entry.Amount > 0)) Invoices.Add(new(i.Invoice.Id, $"{i.Invoice.Number} · {i.Invoice.Partner.Profile.Name} · offen {i.Remaining:0.00} EUR"));
        foreach (var x in data.History.Where(x => x.MovementId == entry.Entry.Id)) History.Add(new(x));
        // Single throws if the entry's import record is absent or duplicated, so every entry must
        // reference exactly one import.
        var imp = data.Imports.Single(x => x.Id == entry.Entry.ImportId); Source = $"{imp.FileName} · {imp.Statement.Format}\nKontokennung: {imp.ExternalAccount}\nSHA-256: {imp.Sha256}\nImportiert {imp.TimestampUtc:O} durch {imp.Actor}\nAuszug Anfang: {imp.Statement.Opening:G29} · Ende: {imp.Statement.Closing:G29}\n\n{imp.SourceText}"; filling = false; RefreshCommands();
    }
    private void FillPaymentChoices()
    {
        Payments.Clear(); if (data is null || entry is null || journal is null) return;
        var active = BankRules.Active(data.History);
        // Lists active payment events already posted by this journal to this bank account,
        // excluding payments already linked by an active bank match.
        foreach (var x in InvoiceRules.Active(data.Invoices.Events, DateOnly.MaxValue).Where(x => x.Action == InvoiceAction.Payment && x.JournalEntryId == journal.Id && x.CashAccountId == entry.Entry.AccountId && !active.Any(b => b.PaymentId == x.Id)))
            Payments.Add(new(x.Id, data.Invoices.Invoices.Single(i => i.Id == x.InvoiceId).Number + " · " + x.Amount.ToString("0.00") + " EUR · vorhandene OP-Zahlung"));
    }
    /// <summary>
    /// A null path means the dialog was cancelled. The preview replaces any earlier one; rows whose
    /// reference is already stored are flagged as duplicates.
    /// </summary>
    private Task PreviewAsync() { if (!ConfirmDiscard()) return Task.CompletedTask; var path = dialogs.OpenBankFile(); if (path is null) return Task.CompletedTask; return run(async () => { preview = null; PreviewRows.Clear(); ResetMatch(); Source = ""; Info = ""; Changed(nameof(PreviewInfo)); preview = await Task.Run(() => CsvProfile is null ? service.PreviewAsync(company!.Id, account!.Id, path!) : service.PreviewMappedAsync(company!.Id, account!.Id, path!, CsvProfile!)); foreach (var m in preview.Statement.Movements) PreviewRows.Add(new(m, preview.DuplicateReferences.Contains(m.Reference))); Changed(nameof(PreviewInfo)); RefreshCommands(); }, "Bankvorschau geprüft; noch keine Übernahme."); }
    /// <summary>
    /// After storing, the reload clears the preview, which ends the unsaved state and re-enables
    /// choosing.
    /// </summary>
    private Task ImportAsync() { if (!interaction.Confirm($"Bankdaten für {CompanyName} auf Journalbankkonto {account!.Label} mit externer Kennung {preview!.Statement.ExternalAccount} verschlüsselt übernehmen?\nIdentische vorhandene Umsätze werden übersprungen. Keine Buchung oder Überweisung.")) return Task.CompletedTask; return run(async () => { await Task.Run(() => service.ImportAsync(preview!)); await LoadAsync(); Info = "Bankquelle und neue Umsätze atomar verschlüsselt gespeichert. Nun vorhandene Journalbuchungen ausdrücklich abgleichen."; }, "Bankdaten übernommen."); }
    /// <summary>
    /// The amount must use a decimal comma with an optional sign and no thousands separators, so
    /// "1.234,56" is rejected while "-1234,56" is accepted. Validation runs before the
    /// confirmation, and both revisions loaded with the data are sent with the match.
    /// </summary>
    private Task MatchAsync() => run(async () => { if (!decimal.TryParse(amount, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("de-DE"), out var value)) throw new DomainValidationException("Betrag mit Dezimalkomma ohne Tausenderzeichen eingeben."); BankRules.Money(value); BankRules.Text(note, 1000, true); if (!interaction.Confirm($"Bankumsatz {entry!.Reference} für {CompanyName} mit {value:0.00} EUR abgleichen?\nJournal: {journal!.Label}\n{(invoice is not null ? "Neue OP-Zahlungszuordnung: " + invoice.Label : payment is not null ? "Vorhandene OP-Zahlung: " + payment.Label : "Nur Journalabgleich; keine OP-Zahlungszuordnung.")}\nKeine neue Journalbuchung oder Überweisung.")) return; await Task.Run(() => service.MatchAsync(company!.Id, data!.Revision, data.Invoices.Revision, new(entry!.Entry.Id, journal!.Id, value, invoice?.Id, payment?.Id, note))); invalidateInvoices(); await LoadAsync(); Info = "Bankabgleich und gegebenenfalls OP-Zahlung atomar gespeichert."; }, "Bankumsatz zugeordnet.");
    /// <summary>
    /// An unparsable undo date throws a validation error inside run, so nothing is sent; note is
    /// passed along as the undo note.
    /// </summary>
    private Task UndoAsync() { if (!interaction.Confirm("Gewählten Bankabgleich durch ein zusätzliches Ereignis aufheben? Eine hier erzeugte OP-Zahlungszuordnung wird gleichzeitig aufgehoben; eine zuvor vorhandene OP-Zahlung bleibt erhalten. Original und Journal bleiben erhalten.")) return Task.CompletedTask; return run(async () => { var date = DateOnly.TryParseExact(undoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new DomainValidationException("Aufhebungsdatum yyyy-MM-dd eingeben."); await Task.Run(() => service.UndoAsync(company!.Id, data!.Revision, data.Invoices.Revision, history!.Match.Id, date, note)); invalidateInvoices(); await LoadAsync(); Info = "Aufhebung mit vollständigem ursprünglichem Nachweis gespeichert."; }, "Bankabgleich aufgehoben."); }
    /// <summary>
    /// Also raises HasChanges and CanChoose, because both derive from state that the callers have
    /// just changed.
    /// </summary>
    public void RefreshCommands() { foreach (var x in new[] { LoadCommand, PreviewCommand, ImportCommand, MatchCommand, UndoCommand, ResetAllocationCommand, ResetProfileCommand }) x?.Refresh(); Changed(nameof(HasChanges)); Changed(nameof(CanChoose)); }
}
