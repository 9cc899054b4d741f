/*
 * Shows a company's local VAT data for one tax year: annual settings, journal bookings to review,
 * and saved report states. SetWorkspace records the database and company and marks the view stale.
 * ActivateAsync then loads a VatWorkspace off the UI thread, and Fill pushes it into the controls,
 * with UpdateJournal building the filtered booking list. Every button handler goes through
 * RunAsync, which needs a loaded service, a loaded workspace and an owning Window. After each
 * successful save the handler reloads the workspace and refills, keeping the selected report where
 * possible.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Vat;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Vat;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RenmeVik.AvaloniaPrototype;

public partial class VatView : UserControl
{
   private LocalLedgerDatabase? database;
   private CompanyInfo? selectedCompany;
   /// <summary>
   /// Supplied by SetActions and used by RunAsync without a null check, so SetActions must be
   /// called before any button handler runs.
   /// </summary>
   private Func<Func<Task>, Task>? run;
   /// <summary>
   /// Stays null until the first successful load after a workspace change, and ActivateAsync uses
   /// that null as its "first load" signal.
   /// </summary>
   private VatService? service;
   private VatWorkspace? workspace;
   /// <summary>
   /// Set on every SetWorkspace call and cleared only after a successful load, so a failed load is
   /// retried on the next activation.
   /// </summary>
   private bool needsRefresh;
   private int year;

   private VatReportInfo? Selected => (Reports?.SelectedItem as FormChoice<VatReportInfo>)?.Value;

   public VatView()
   {
      // Uses today's year when VatForm.Years lists it, otherwise the last entry, so Years needs at
      // least one entry.
      year = VatForm.Years.Contains(DateTime.Today.Year)
         ? DateTime.Today.Year
         : VatForm.Years[VatForm.Years.Count - 1];
      // Must run before the control assignments below, since the named controls are created here.
      InitializeComponent();
      TaxYear.ItemsSource = VatForm.Years;
      // Because this equals year, ChangeYear returns early if the selection event fires.
      TaxYear.SelectedItem = year;
      // The order matters, because Fill selects index 1 for Quarterly and index 0 for anything
      // else.
      Frequency.ItemsSource = new[]
      {
         new FormChoice<VatFrequency>(VatFrequency.Monthly, "Monatlich"),
         new FormChoice<VatFrequency>(VatFrequency.Quarterly, "Vierteljährlich")
      };
   }

   internal void SetActions(Func<Func<Task>, Task> run)
   {
      this.run = run;
   }

   internal void SetWorkspace(LocalLedgerDatabase? db, CompanyInfo? selection)
   {
      // Set before the equality check, so reselecting the same workspace still forces a reload
      // without resetting the UI.
      needsRefresh = true;
      // The same database instance and company id (two null selections also match) keep the
      // service, workspace and filters.
      if (ReferenceEquals(database, db) && selectedCompany?.Id == selection?.Id)
         return;
      (database, selectedCompany) = (db, selection);
      // Clearing service makes the next ActivateAsync reset the search, filters, period and tab.
      service = null;
      workspace = null;
      Pages.IsVisible = false;
      YearPicker.IsVisible = false;
      Heading.Text = selection?.Name ?? "Bitte einen Mandanten auswählen.";
      Status.Text = "";
   }

   internal async Task ActivateAsync()
   {
      // Without a database or company nothing loads, and needsRefresh stays true.
      if (!needsRefresh || database is not { } db || selectedCompany is not { } selection)
         return;
      var current = service ?? new VatService(
         new SqliteVatStore(db, "SelbenixDesk Avalonia"),
         new LocalVatFiles(),
         new LocalVatXmlFiles());
      // Runs the load on the thread pool, and the await resumes on the UI context before any
      // controls are touched.
      var data = await Task.Run(() => current.LoadAsync(selection.Id, default));
      // service is still null only on the first load for this workspace.
      if (service == null)
      {
         JournalSearch.Text = null;
         PendingOnly.IsChecked = Amendment.IsChecked = false;
         SetDefaultPeriod(data);
         Pages.SelectedIndex = 0;
      }
      // Passing null on the first load makes Fill pick the newest report.
      Fill(data, service == null ? null : Selected?.Id);
      // Assigned only after LoadAsync succeeds, so an exception leaves the view in its first-load
      // state.
      service = current;
      needsRefresh = false;
      Pages.IsVisible = true;
      YearPicker.IsVisible = true;
   }

   private void ChangeYear(object? sender, SelectionChangedEventArgs args)
   {
      // Ignores non-int selections and the current year.
      if (TaxYear.SelectedItem is not int selected || selected == year)
         return;
      year = selected;
      // Before any load, only the year is remembered, and ActivateAsync uses it later.
      if (workspace is not { } data)
         return;
      JournalSearch.Text = null;
      PendingOnly.IsChecked = Amendment.IsChecked = false;
      SetDefaultPeriod(data);
      Fill(data);
      Status.Text = "";
   }

   private void SetDefaultPeriod(VatWorkspace data)
   {
      // Example: in the current year in May, month is 5, and quarterly gives (5-1)/3+1 = 2. Any
      // other year starts at period 1.
      var month = year == DateTime.Today.Year ? DateTime.Today.Month : 1;
      // The last settings entry for the year decides the frequency, and with no entry the period
      // is treated as monthly.
      var quarterly = data.Settings.LastOrDefault(x => x.Year == year)?.Frequency == VatFrequency.Quarterly;
      Period.Text = (quarterly ? (month - 1) / 3 + 1 : month).ToString(CultureInfo.InvariantCulture);
   }

   private void Fill(VatWorkspace data, Guid? reportId = null)
   {
      // Stored so that UpdateJournal, ChangeYear and RunAsync work on the latest loaded data.
      workspace = data;
      Heading.Text = $"{data.CompanyName} · lokale UStVA-Vorbereitung · {year}";
      var settings = data.Settings.LastOrDefault(x => x.Year == year);
      var policy = data.Policy;
      PolicyText.Text = policy is not { Approved: true }
         ? "Zuerst die Steuergrundlagen im Kontenrahmen freigeben."
         : $"Freigegebene Steuerfassung {policy.Version} · Jahreseinstellungen Stand {settings?.Version ?? 0}\n{policy.ReviewNote}";
      CalculationText.Text = settings != null
         ? $"Stand {settings.Version} · {(settings.Frequency == VatFrequency.Monthly ? "Monat" : "Quartal")} wählen · Steuerfassung {settings.PolicyVersion}"
         : "Zuerst die Jahreseinstellungen speichern.";
      Frequency.SelectedIndex = settings?.Frequency == VatFrequency.Quarterly ? 1 : 0;
      SettingsNote.Text = settings?.ReviewNote;
      // Keeps the selected journal if it survives the filter.
      UpdateJournal((Journals.SelectedItem as FormChoice<VatJournal>)?.Value.Id);
      var rows = data.Reports
         .Where(x => x.Year == year)
         .OrderByDescending(report => report.TimestampUtc)
         .Select(report => new FormChoice<VatReportInfo>(report,
            $"{(report.Frequency == VatFrequency.Monthly ? "Monat" : "Quartal")} {report.PeriodCode} · "
            + $"Stand {report.Version} · {report.Payable:N2} EUR · {report.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm}"))
         .ToArray();
      Reports.ItemsSource = rows;
      // A null or missing id matches no row, so the first (newest) row is selected, or nothing
      // when the list is empty.
      Reports.SelectedItem = rows.FirstOrDefault(row => row.Value.Id == reportId) ?? rows.FirstOrDefault();
   }

   private void FilterJournal(object? sender, RoutedEventArgs args)
   {
      // Can fire while the controls are still being created, hence the null checks here and in
      // UpdateJournal.
      UpdateJournal((Journals?.SelectedItem as FormChoice<VatJournal>)?.Value.Id);
   }

   private void UpdateJournal(Guid? select)
   {
      var data = workspace;
      if (data == null || Journals == null)
         return;
      // An empty search matches every journal, since Contains with "" is true.
      var search = JournalSearch.Text?.Trim() ?? "";
      var pendingOnly = PendingOnly.IsChecked == true;
      var relevant = data.RelevantJournals(year).Select(x => x.Id).ToHashSet();
      // For each journal, the last review entry of the year in ReviewHistory order counts.
      var reviews = data.ReviewHistory
         .Where(x => x.Year == year)
         .GroupBy(row => row.JournalId)
         .ToDictionary(group => group.Key, group => group.Last());
      var rows = data.Journals
         .Where(journal => (journal.Number + " " + journal.Description)
            .Contains(search, StringComparison.CurrentCultureIgnoreCase))
         .Where(journal => !pendingOnly
            || relevant.Contains(journal.Id)
               && (!reviews.TryGetValue(journal.Id, out var review)
                  || review.PolicyVersion != data.Policy?.Version))
         .OrderByDescending(journal => relevant.Contains(journal.Id))
         .ThenByDescending(journal => journal.BookingDate)
         .Select(journal =>
         {
            var state = reviews.TryGetValue(journal.Id, out var review)
               ? $"Prüfstand {review.Version}"
                  + (review.PolicyVersion == data.Policy?.Version ? "" : " (ältere Steuerfassung)")
               : relevant.Contains(journal.Id) ? "offen" : "bei Bedarf zuordnen";
            return new FormChoice<VatJournal>(journal,
               $"{journal.BookingDate:dd.MM.yyyy} · {journal.Number} · {journal.Description} · {state}");
         })
         .ToArray();
      Journals.ItemsSource = rows;
      Journals.SelectedItem = rows.FirstOrDefault(row => row.Value.Id == select) ?? rows.FirstOrDefault();
   }

   private async void SaveSettings(object? sender, RoutedEventArgs args)
   {
      await RunAsync(async (current, data, _) =>
      {
         var policy = data.Policy;
         // Throwing aborts the action before anything is saved.
         if (policy is not { Approved: true } || Frequency.SelectedItem is not FormChoice<VatFrequency> frequency)
            throw new DomainValidationException("Freigegebene Steuergrundlagen und Turnus prüfen.");
         var note = SettingsNote.Text?.Trim() ?? "";
         // The year's stored version, or 0 when none exists, is handed to SaveSettingsAsync.
         var version = data.Settings.LastOrDefault(x => x.Year == year)?.Version ?? 0;
         await Task.Run(() => current.SaveSettingsAsync(
            data.CompanyId, year, version, frequency.Value, policy.Version, note, default));
         // Reloading lets Fill show the new settings version while keeping the selected report.
         var loaded = await Task.Run(() => current.LoadAsync(data.CompanyId, default));
         Fill(loaded, Selected?.Id);
         Status.Text = "Jahreseinstellungen gespeichert.";
      });
   }

   private async void Review(object? sender, RoutedEventArgs args)
   {
      await RunAsync(async (current, data, owner) =>
      {
         if (Journals.SelectedItem is not FormChoice<VatJournal> row)
            throw new DomainValidationException("Eine Journalbuchung zur UStVA-Prüfung auswählen.");
         // Reloads only when the dialog returns true, and a dialog closed without a result yields
         // false.
         if (!await new VatReviewWindow(current, data, row.Value, year).ShowDialog<bool>(owner))
            return;
         var loaded = await Task.Run(() => current.LoadAsync(data.CompanyId, default));
         Fill(loaded, Selected?.Id);
         Status.Text = "Buchungsprüfung gespeichert.";
      });
   }

   private async void Preview(object? sender, RoutedEventArgs args)
   {
      await RunAsync(async (current, data, owner) =>
      {
         // NumberStyles.None rejects signs and surrounding whitespace. The 1–12 or 1–4 range is
         // not checked here but left to PreviewAsync.
         if (!int.TryParse(Period.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var period))
            throw new DomainValidationException("Monat (1–12) oder Quartal (1–4) als Zahl eingeben.");
         var amendment = Amendment.IsChecked == true;
         var preview = await Task.Run(() => current.PreviewAsync(data.CompanyId, year, period, amendment, default));
         // The window returns the id of the saved report, or null when nothing was saved.
         var id = await new VatReportWindow(current, preview).ShowDialog<Guid?>(owner);
         if (id == null)
            return;
         // Selects the new report and switches to the history tab.
         Fill(await Task.Run(() => current.LoadAsync(data.CompanyId, default)), id);
         Pages.SelectedItem = HistoryTab;
         Status.Text = "Geprüften lokalen UStVA-Stand gespeichert.";
      });
   }

   private async void ReadReport(object? sender, RoutedEventArgs args)
   {
      await RunAsync(async (current, data, owner) =>
      {
         var report = Selected;
         if (report == null)
            return;
         var saved = await Task.Run(() => current.ReadReportAsync(data.CompanyId, report.Id, default));
         // The export callback is passed to the window and runs only when the user saves from it.
         await new TextOutputWindow("UStVA-Prüfnachweis", VatService.Render(saved), "UStVA-Pruefnachweis.txt",
            path => current.ExportAsync(data.CompanyId, report.Id, path, default)).ShowDialog(owner);
      });
   }

   private async void ExportXml(object? sender, RoutedEventArgs args)
   {
      await RunAsync(async (current, data, owner) =>
      {
         var report = Selected;
         if (report == null)
            return;
         var saved = await Task.Run(() => current.ReadReportAsync(data.CompanyId, report.Id, default));
         if (await new VatXmlWindow(current, saved).ShowDialog<bool>(owner))
            Status.Text = "UStVA-XML lokal gespeichert.";
      });
   }

   private Task RunAsync(Func<VatService, VatWorkspace, Window, Task> action)
   {
      return run!(async () =>
      {
         // Returns silently before the first load or when the view is not hosted in a Window.
         if (service is not { } current || workspace is not { } data
             || TopLevel.GetTopLevel(this) is not Window owner)
            return;
         Status.Text = "";
         try
         {
            await action(current, data, owner);
         }
         catch (Exception error) when (LocalStorageErrors.IsExpected(error))
         {
            Status.Text = LocalStorageErrors.Describe(error);
         }
      });
   }
}
