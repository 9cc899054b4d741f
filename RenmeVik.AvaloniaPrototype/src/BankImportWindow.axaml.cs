/*
 * Shows a parsed bank statement before import. The constructor fills the summary and one row per
 * movement, marking movements whose reference already exists. The Import handler then passes the
 * stored service and preview to the inherited save-and-close helper. Only the internal constructor
 * sets those fields, so a window built with the parameterless one cannot import.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Banking;

namespace RenmeVik.AvaloniaPrototype;
public sealed record BankPreviewRow(string Title, string Description);

public partial class BankImportWindow : LedgerOperationWindow
{
    private BankService? service;
    private BankPreview? preview;
    public BankImportWindow()
    {
        InitializeComponent();
    }

    internal BankImportWindow(BankService service, BankPreview preview, string company, string account, bool encrypted) : this()
    {
        this.service = service;
        this.preview = preview;
        var statement = preview.Statement;
        var duplicates = preview.DuplicateReferences.ToHashSet(StringComparer.Ordinal);
        // New count is movements minus distinct duplicate references, e.g. 10 movements with 3
        // known references gives 7.
        int fresh = statement.Movements.Count - duplicates.Count;
        Summary.Text = $"{preview.FileName} · {statement.Format}\n{company} · Bankkonto {account} · externe Kontokennung {statement.ExternalAccount}\n{fresh} neu · {duplicates.Count} identisch vorhanden\nSHA-256 {preview.Sha256}";
        // The balance line is appended only when both opening and closing balances are present.
        if (statement.Opening is {} opening && statement.Closing is {} closing) Summary.Text += $"\nAnfangssaldo {opening.ToString("N2", Program.German)} EUR · Endsaldo {closing.ToString("N2", Program.German)} EUR";
        // Blank name or purpose parts are dropped so the description has no empty separators.
        Rows.ItemsSource = statement.Movements.Select(row => new BankPreviewRow($"{row.BookingDate:dd.MM.yyyy} · {row.Amount.ToString("N2", Program.German)} EUR · {row.Reference}", string.Join(" · ", new[] { duplicates.Contains(row.Reference) ? "Identisch vorhanden" : "Neu", row.Name, row.Purpose }.Where(value => !string.IsNullOrWhiteSpace(value))))).ToArray();
        // With nothing new, import is disabled and the hint below explains why.
        ImportButton.IsEnabled = fresh > 0;
        ImportHint.Text = fresh == 0 ? "Alle Umsätze sind bereits vorhanden." : "Prüfe Mandant und Kontokennung. Die Übernahme speichert die Bankquelle und neue Umsätze " + (encrypted ? "in der verschlüsselten Buchhaltungsdatei" : "in der geöffneten Buchhaltungsdatei") + ".";
    }

    private async void Import(object? sender, RoutedEventArgs e)
    {
        var current = service;
        var candidate = preview;
        if (current is null || candidate is null) return;
        // The import call runs on the thread pool, keeping the UI thread free while saving.
        await SaveAndCloseAsync<Guid?>(Editor, Status, async () => await Task.Run(() => current.ImportAsync(candidate)));
    }
    private void Dismiss(object? sender, RoutedEventArgs e) { Close(); }
}
