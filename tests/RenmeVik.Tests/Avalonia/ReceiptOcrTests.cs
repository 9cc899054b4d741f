using System.Globalization;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using RenmeVik.Application.DataFiles;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.AvaloniaPrototype;
using RenmeVik.Domain.Accounts;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Tests.Infrastructure;
using static RenmeVik.Tests.Avalonia.StartTests;

namespace RenmeVik.Tests.Avalonia;

/// <summary>
/// The receipt OCR batch as the Avalonia program runs it: an archived receipt PDF is put into the OCR batch from the
/// archive and read with "OCR starten", which renders the page through Avalonia/Skia and runs the tesseract CLI
/// (tesseract-ocr with the deu and eng language data must be installed).
/// </summary>
[Collection(HeadlessProgram.Name)]
public class ReceiptOcrTests(HeadlessProgram program) : LedgerFolder
{
    [Fact]
    public async Task ReceiptImportedFromTheJournalIsAssignedAndTheOcrBatchReadsItIntoADraftWithItsDateAndGrossAmount()
    {
        // A plain ledger with one company and one posted booking; the receipt PDF lies beside it.
        var ledger = PathOf("buch.ledger");
        Guid company, entry;
        using (var session = await CreatePlainAsync())
        {
            var workspace = new WorkspaceService(new SqliteWorkspaceStore(session.Database));
            company = (await workspace.CreateCompanyAsync("Muster GmbH")).Id;
            await workspace.AddFiscalYearAsync(company, new(2026, 1, 1), new(2026, 12, 31));
            await workspace.AddPeriodAsync(Assert.Single((await workspace.LoadAsync(company)).Years), new(2026, 2, 1), new(2026, 2, 28));
            await workspace.AddAccountAsync(company, "1000", "Kasse", AccountType.Asset);
            await workspace.AddAccountAsync(company, "4930", "Bürobedarf", AccountType.Expense);
            var accounts = (await workspace.LoadAsync(company)).Accounts.ToDictionary(x => x.Number, x => x.Id);
            entry = (await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 14), "KB-1", "Brötchen",
                [new(accounts["4930"], 11.90m, 0m), new(accounts["1000"], 0m, 11.90m)]))).Id;
            File.WriteAllBytes(PathOf("Quittung.pdf"), BusinessPdf.Render(new ExportTable("Quittung Nr. Q-4711", "Bäckerei Korn GmbH",
                "Datum 14.02.2026", ["Artikel", "Netto", "USt 19 %", "Brutto"], [["Brötchen", 10.00m, 1.90m, 11.90m]]), "Gesamtbetrag 11,90 EUR"));
        }
        await program.Session.Dispatch(async () =>
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
            var window = new MainWindow();
            // The path typed into the open pane is opened when the window opens.
            window.FindControl<TextBox>("LedgerPath")!.Text = ledger;
            window.Show();
            var status = window.FindControl<TextBlock>("StatusLine")!;
            string State() => status.Text ?? "";
            // The window drops a button's work while another run is busy; the ledger pane is enabled again when a run ends.
            var ledgerPane = window.FindControl<Grid>("LedgerPane")!;

            // On the journal tab, where the archive view is not shown, "Beleg importieren und zuordnen …" opens the
            // window's file picker; the receipt picked there is archived and assigned to the selected booking.
            var tabs = window.FindControl<TabControl>("LedgerTabs")!;
            var journal = window.FindControl<ListBox>("Journal")!;
            await WaitUntil(() => journal.ItemCount == 1 && ledgerPane.IsEnabled, State);
            tabs.SelectedItem = window.FindControl<TabItem>("JournalTab");
            journal.SelectedIndex = 0;
            Click(window.FindControl<Button>("JournalImportButton")!);
            await WaitUntil(() => window.OwnedWindows.Count == 1, State);
            var picker = (ManagedFileChooserViewModel)window.OwnedWindows[0].DataContext!;
            picker.Navigate(Folder);
            // A double click on the file in the picker's list chooses it.
            picker.SelectSingleFile(picker.Items.Single(x => x.DisplayName == "Quittung.pdf"));
            await WaitUntil(() => State() == "Belegzuordnung gespeichert." && ledgerPane.IsEnabled, State);

            // The archive lists the receipt; "Auswahl in OCR-Stapel" queues it and shows the batch tab.
            var archive = window.FindControl<DocumentArchiveView>("DocumentArchive")!;
            var originals = archive.FindControl<ListBox>("Archive")!;
            await WaitUntil(() => originals.ItemCount == 1 && ledgerPane.IsEnabled, State);
            originals.SelectedIndex = 0;
            Click(archive.FindControl<Button>("BatchAddButton")!);
            Assert.Equal("BatchTab", (tabs.SelectedItem as TabItem)?.Name);

            // "OCR starten" reads the batch behind its progress window and selects the row with the draft.
            var batch = window.FindControl<ReceiptBatchView>("ReceiptBatch")!;
            TextBlock Field(string name) => batch.FindControl<TextBlock>(name)!;
            Click(batch.FindControl<Button>("StartButton")!);
            await WaitUntil(() => Field("Summary").Text == "1 im Stapel · 1 zur Prüfung · 0 erledigt" && ledgerPane.IsEnabled,
                () => $"{Field("Summary").Text} · {Field("RowStatus").Text}");
            Assert.Equal("Quittung.pdf", Field("FileTitle").Text);
            Assert.Equal("14.02.2026", Field("SuggestedDate").Text);
            Assert.Equal("11,90", Field("SuggestedAmount").Text);

            // The drafts of a plain file live only in memory, so closing asks before it discards them.
            var closed = false;
            window.Closed += (_, _) => closed = true;
            Assert.Empty(window.OwnedWindows);
            window.Close();
            await WaitUntil(() => window.OwnedWindows.Count == 1, State);
            Click(Assert.IsType<ConfirmActionWindow>(window.OwnedWindows[0]).FindControl<Button>("ConfirmButton")!);
            await WaitUntil(() => closed, State);
            return true;
        }, CancellationToken.None);
        var reopened = await OpenAsync(new(LedgerOpenMode.OpenExisting, ledger, null, false, null, false));
        var catalog = await new DocumentService(new SqliteDocumentStore(reopened.Database, Actor), new LocalDocumentFiles()).LoadAsync(company);
        Assert.Equal(("Quittung.pdf", "Assigned"), (Assert.Single(catalog.Documents).FileName, Assert.Single(catalog.Events, x => x.JournalEntryId == entry).EventType));
    }
}
