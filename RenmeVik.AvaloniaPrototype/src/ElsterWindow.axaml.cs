/*
 * Shows one company's ELSTER preparation workspace: the saved prerequisite profile with its
 * optional local package inventory, the stored VAT reports to pick from, and the history of
 * recorded entries. Every button handler goes through RunAsync, which refuses to start while
 * another action is running, disables the editor, and turns expected storage errors into a status
 * message. After each save the workspace is reloaded through the service and passed to Fill, so
 * the snapshot in data, including its revision, matches what was last stored. The package field
 * keeps an inventory only while it still belongs to the path text.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using RenmeVik.Application.Elster;
using Avalonia.LogicalTree;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Elster;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class ElsterWindow : Window
{
    private ElsterService? service;
    /// <summary>
    /// Snapshot the form was last filled from; its revision goes along with profile saves and
    /// self-tests.
    /// </summary>
    private ElsterWorkspace? data;
    private Guid company;
    private EricPackageEvidence? package;
    /// <summary>
    /// Set while code itself writes PackagePath, so ChangePackagePath does not discard an inventory
    /// that was just assigned.
    /// </summary>
    private bool filling;
    /// <summary>
    /// True while an action runs; it blocks further actions and, through the Closing handler,
    /// closing the window.
    /// </summary>
    private bool busy;

    /// <summary>
    /// The |= keeps a cancel already set by any other Closing handler and only adds one while an
    /// action is in progress.
    /// </summary>
    public ElsterWindow() { InitializeComponent(); Closing += (_, args) => args.Cancel |= busy; }
    internal ElsterWindow(ElsterService service, CompanyInfo company, ElsterWorkspace data) : this()
    {
        this.service = service;
        this.company = company.Id;
        Heading.Text = company.Name;
        Fill(data);
    }

    /// <summary>
    /// Only the last profile counts as current. Passing false for updateProfile keeps unsaved
    /// prerequisite input on screen; select picks a history entry by id, otherwise the newest one
    /// is selected.
    /// </summary>
    private void Fill(ElsterWorkspace snapshot, Guid? select = null, bool updateProfile = true)
    {
        data = snapshot;
        var profile = snapshot.Profiles.LastOrDefault();
        if (updateProfile)
        {
            filling = true; Manufacturer.Text = profile?.ManufacturerId; Registered.IsChecked = profile?.RegistrationConfirmed ?? false;
            Terms.IsChecked = profile?.TermsReviewed ?? false; ProfileNote.Text = profile?.SourceNote;
            package = profile?.Package; PackagePath.Text = package?.Root; filling = false; ShowPackage();
        }
        Readiness.Text = ElsterService.Readiness(profile);
        // The previous choice is read before ItemsSource is replaced, so the same report stays
        // selected after a reload; if its id is gone, the newest report by timestamp is chosen.
        var selectedReportId = (VatReports.SelectedItem as FormChoice<RenmeVik.Application.Vat.VatReportInfo>)?.Value.Id;
        var reports = snapshot.VatReports.OrderByDescending(row => row.TimestampUtc)
            .Select(row => new FormChoice<RenmeVik.Application.Vat.VatReportInfo>(row, $"{(row.Frequency == VatFrequency.Monthly ? "Monat" : "Quartal")} {row.PeriodCode} · Stand {row.Version} · {row.Payable:N2} EUR")).ToArray();
        VatReports.ItemsSource = reports; VatReports.SelectedItem = reports.FirstOrDefault(row => row.Value.Id == selectedReportId) ?? reports.FirstOrDefault();
        var history = snapshot.History.OrderByDescending(row => row.Sequence)
            .Select(row => new FormChoice<ElsterRecordInfo>(row, 
                $"{row.Kind} · Version {row.Version} · {row.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {row.Actor}")).ToArray();
        History.ItemsSource = history;
        History.SelectedItem = history.FirstOrDefault(row => row.Value.Id == select) ?? history.FirstOrDefault();
    }

    private void ChangePackagePath(object? sender, TextChangedEventArgs args)
    {
        // Also returns when the event fires before PackageInfo exists.
        if (filling || PackageInfo is null) return;
        // The comparison is ordinal, so any edit, even to letter case, drops the inventory; once
        // dropped it stays null until Inventory runs again.
        if (!string.Equals(package?.Root, PackagePath.Text, StringComparison.Ordinal)) package = null;
        ShowPackage();
    }
    private void ShowPackage() => PackageInfo.Text = package is null ? ""
        : $"{package.Files.Count} Dateien inventarisiert · Manifest SHA-256 {package.Fingerprint}";

    private async void ChooseFolder(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async (current, _) =>
        {
            // A cancelled picker gives an empty list, so folder is null and nothing changes.
            using var folder = (await StorageProvider.OpenFolderPickerAsync(new() { Title = "Lokalen ERiC-Paketordner wählen" })).FirstOrDefault();
            if (folder is null) return;
            // A folder with no local file system path is rejected with a message rather than
            // stored.
            PackagePath.Text = folder.TryGetLocalPath()
                ?? throw new RenmeVik.Domain.DomainValidationException("Bitte einen lokalen Paketordner wählen.");
        });
    }

    private async void Inventory(object? sender, RoutedEventArgs args)
    {
        await RunAsync(async (current, _) =>
        {
            package = null; ShowPackage();
            var path = PackagePath.Text?.Trim();
            if (string.IsNullOrEmpty(path)) throw new RenmeVik.Domain.DomainValidationException("Bitte einen lokalen Paketordner wählen.");
            // Inspection runs on a pool thread so the UI stays responsive.
            var inventory = await System.Threading.Tasks.Task.Run(() => current.InspectAsync(path));
            package = inventory;
            // The root returned by the inspection replaces the typed text; writing it under
            // filling keeps the new inventory.
            filling = true; PackagePath.Text = package.Root; filling = false; ShowPackage();
            Status.Text = "Lokales Dateiinventar erfasst.";
        });
    }
    /// <summary>
    /// Setting the text to null fires ChangePackagePath, which finds package already null.
    /// </summary>
    private void ClearPackage(object? sender, RoutedEventArgs args) { package = null; PackagePath.Text = null; ShowPackage(); }

    /// <summary>
    /// Missing text becomes an empty string, and an unchecked or indeterminate checkbox counts as
    /// false.
    /// </summary>
    private ElsterProfileDraft ProfileDraft() => new(
        Manufacturer.Text?.Trim() ?? "",
        Registered.IsChecked == true,
        Terms.IsChecked == true,
        ProfileNote.Text?.Trim() ?? "",
        package);

    private async void SaveProfile(object? sender, RoutedEventArgs args) => await RunAsync(async (current, snapshot) =>
    {
        // A typed path without an inventory would save a profile with no package, so it is
        // refused.
        if (!string.IsNullOrWhiteSpace(PackagePath.Text) && package is null)
            throw new RenmeVik.Domain.DomainValidationException("Paketordner zuerst inventarisieren oder Auswahl leeren.");
        var draft = ProfileDraft();
        await System.Threading.Tasks.Task.Run(() => current.SaveProfileAsync(company, snapshot.Revision, draft));
        // Reloading with the profile fields refreshed resets the form to exactly what was stored.
        Fill(await System.Threading.Tasks.Task.Run(() => current.LoadAsync(company)));
        Status.Text = "Lokaler Hersteller- und Voraussetzungsstand gespeichert.";
    });

    private async void Prepare(object? sender, RoutedEventArgs args) => await RunAsync(async (current, snapshot) =>
    {
        var profile = snapshot.Profiles.LastOrDefault()
            ?? throw new RenmeVik.Domain.DomainValidationException("Zuerst die Voraussetzungen dokumentieren.");
        // Preparation needs the on-screen prerequisites to equal the last saved profile, so the
        // handover never rests on unsaved input. The package is compared by folder and manifest
        // hash, since each load reads its file list anew.
        if (ProfileDraft() with { Package = profile.Package } != new ElsterProfileDraft(profile.ManufacturerId, profile.RegistrationConfirmed, profile.TermsReviewed,
            profile.SourceNote, profile.Package)
            || (package?.Root, package?.Fingerprint) != (profile.Package?.Root, profile.Package?.Fingerprint)
            || (!string.IsNullOrWhiteSpace(PackagePath.Text) && package is null))
            throw new RenmeVik.Domain.DomainValidationException("Geänderte Voraussetzungen zuerst speichern.");
        if (VatReports.SelectedItem is not FormChoice<RenmeVik.Application.Vat.VatReportInfo> report)
            throw new RenmeVik.Domain.DomainValidationException("Einen aktuellen gespeicherten UStVA-Stand auswählen.");
        var note = Note.Text?.Trim() ?? "";
        var prepared = await System.Threading.Tasks.Task.Run(() => current.PreviewAsync(company, report.Value.Id, note));
        // Kz 83 is always listed; other fields only when non-zero, e.g. "0.00" parses to 0 and is
        // left out. Values are parsed with the invariant culture, so a dot is read as the decimal
        // separator.
        var lines = prepared.Payload.Preparation.Fields.Where(row => row.Code == "83" || decimal.Parse(row.Value, CultureInfo.InvariantCulture) != 0)
            .Select(row => $"Kz {row.Code} · {row.Value} EUR");
        // Declining returns without storing the preview.
        if (!await new ConfirmActionWindow("Lokale Kennzahlenübergabe", "Geprüfte interne Übergabe speichern?\n\n" + string.Join("\n", lines),
            "Nachweis speichern").ShowDialog<bool>(this)) return;
        var id = await System.Threading.Tasks.Task.Run(() => current.SavePreparationAsync(company, prepared));
        // The reload selects the newly saved record in the history list.
        Fill(await System.Threading.Tasks.Task.Run(() => current.LoadAsync(company)), id);
        Pages.SelectedItem = HistoryTab;
        Status.Text = "Lokale Kennzahlenübergabe gespeichert.";
    });

    private async void Test(object? sender, RoutedEventArgs args) => await RunAsync(async (current, snapshot) =>
    {
        var note = Note.Text?.Trim() ?? "";
        var id = await System.Threading.Tasks.Task.Run(() => current.RunSelfTestAsync(company, snapshot.Revision, note));
        // The profile fields stay as typed because the self-test does not change the profile.
        Fill(await System.Threading.Tasks.Task.Run(() => current.LoadAsync(company)), id, false);
        Pages.SelectedItem = HistoryTab;
        Status.Text = "Synthetischer Selbsttest protokolliert.";
    });

    private async void Read(object? sender, RoutedEventArgs args) => await RunAsync(async (current, _) =>
    {
        // Without a selected history entry the button does nothing.
        if (History.SelectedItem is not FormChoice<ElsterRecordInfo> record) return;
        var saved = await System.Threading.Tasks.Task.Run(() => current.ReadAsync(company, record.Value.Id));
        // The output window calls back with a path to export the stored record as a file.
        await new TextOutputWindow("ELSTER-Vorbereitungsnachweis", ElsterService.Render(saved), "ELSTER-Pruefnachweis.txt",
            path => current.ExportAsync(company, record.Value.Id, path)).ShowDialog(this);
    });

    private async System.Threading.Tasks.Task RunAsync(Func<ElsterService, ElsterWorkspace, System.Threading.Tasks.Task> action)
    {
        // Without a service and snapshot, as after the parameterless constructor, every action is
        // ignored.
        if (busy || service is null || data is null) return;
        busy = true; Editor.IsEnabled = false; Status.Text = "";
        // The action gets the snapshot from when it started; only errors that LocalStorageErrors
        // treats as expected are shown in Status, and the editor is enabled again in every case.
        try { await action(service, data); }
        catch (Exception Error) when (LocalStorageErrors.IsExpected(Error)) { Status.Text = LocalStorageErrors.Describe(Error); }
        finally { busy = false; Editor.IsEnabled = true; }
    }

    /// <summary>
    /// Closing is still cancelled while busy is set.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
