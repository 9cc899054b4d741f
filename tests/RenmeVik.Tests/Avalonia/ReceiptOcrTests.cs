using System.Globalization;
using Avalonia.Controls;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.AvaloniaPrototype;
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
    public async Task OcrBatchReadsAnArchivedReceiptPdfIntoADraftWithItsDateAndGrossAmount()
    {
        // A plain ledger with one company and the receipt in its archive, stored through the service the archive view builds
        // (its import button needs a file picker, which the headless platform lacks).
        var ledger = PathOf("buch.ledger");
        using (var session = await CreatePlainAsync())
        {
            var company = (await new WorkspaceService(new SqliteWorkspaceStore(session.Database)).CreateCompanyAsync("Muster GmbH")).Id;
            File.WriteAllBytes(PathOf("Quittung.pdf"), BusinessPdf.Render(new ExportTable("Quittung Nr. Q-4711", "Bäckerei Korn GmbH",
                "Datum 14.02.2026", ["Artikel", "Netto", "USt 19 %", "Brutto"], [["Brötchen", 10.00m, 1.90m, 11.90m]]), "Gesamtbetrag 11,90 EUR"));
            await new DocumentService(new SqliteDocumentStore(session.Database, "SelbenixDesk Avalonia"), new LocalDocumentFiles())
                .ImportAsync(company, PathOf("Quittung.pdf"));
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

            // The archive lists the receipt; "Auswahl in OCR-Stapel" queues it and shows the batch tab.
            var archive = window.FindControl<DocumentArchiveView>("DocumentArchive")!;
            var originals = archive.FindControl<ListBox>("Archive")!;
            await WaitUntil(() => originals.ItemCount == 1 && ledgerPane.IsEnabled, State);
            originals.SelectedIndex = 0;
            Click(archive.FindControl<Button>("BatchAddButton")!);
            Assert.Equal("BatchTab", (window.FindControl<TabControl>("LedgerTabs")!.SelectedItem as TabItem)?.Name);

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
    }
}
