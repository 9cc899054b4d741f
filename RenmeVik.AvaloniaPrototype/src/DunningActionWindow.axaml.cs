/*
 * Edits a dunning block for one item or voids a generated dunning letter, depending on which
 * constructor opened the window. Each constructor stores the service and workspace plus either an
 * item or a document. Save passes the workspace's company id and revision to VoidAsync or
 * SaveBlockAsync, run on a worker thread inside SaveAndCloseAsync.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Dunning;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Editiert eine Mahnsperre oder hebt ein erzeugtes Mahnschreiben auf.</summary>
public partial class DunningActionWindow : LedgerOperationWindow
{
    private DunningService? service;
    private DunningWorkspace? workspace;
    private DunningItem? item;
    private DunningDocumentInfo? document;

    /// <summary>
    /// This constructor leaves service and workspace null, so Save returns without doing anything.
    /// </summary>
    public DunningActionWindow() => InitializeComponent();

    internal DunningActionWindow(DunningService service, DunningWorkspace workspace, DunningItem item) : this()
    {
        this.service = service;
        this.workspace = workspace;
        this.item = item;
        Title = "Mahnsperre bearbeiten";
        Heading.Text = item.Number + " · " + item.Recipient.Profile.Name;
        // Save reads the selected index, so "Rechnung" must stay at index 0.
        Scope.ItemsSource = new[] { "Rechnung", "Kunde" };
        Scope.SelectedIndex = 0;
    }

    internal DunningActionWindow(DunningService service, DunningWorkspace workspace,
        DunningDocumentInfo document) : this()
    {
        this.service = service;
        this.workspace = workspace;
        this.document = document;
        Title = "Mahnschreiben aufheben";
        SaveButton.Content = "Schreiben aufheben";
        Heading.Text = $"Rechnung {document.InvoiceNumber} · Schreiben vom " +
            $"{document.Date:dd.MM.yyyy} · Stufe {document.Stage}";
        BlockPane.IsVisible = false;
        Height = 365;
    }

    private void ChangeBlock(object? sender, RoutedEventArgs e)
    {
        // The end-date controls are enabled only while Blocked is checked; an unchecked or null
        // state disables them.
        if (Until is not null && UntilLabel is not null)
            Until.IsEnabled = UntilLabel.IsEnabled = Blocked.IsChecked == true;
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service is not { } current || workspace is not { } data) return;
        await SaveAndCloseAsync<bool>(Editor, Status, async () =>
        {
            string note = Note.Text?.Trim() ?? "";
            // The document constructor never sets item, so only one branch runs per window.
            if (document is { } voidable)
                await Task.Run(() => current.VoidAsync(data.CompanyId,
                    data.Revision, voidable.Id, note));
            else if (item is { } selected)
            {
                bool blocked = Blocked.IsChecked == true;
                // Index 0 ties the block to the item's invoice; any other index leaves the invoice
                // null and keeps only the partner id.
                Guid? invoice = Scope.SelectedIndex == 0 ? selected.InvoiceId : null;
                // An unchecked block stores no end date, even if text was typed.
                DateOnly? until = blocked
                    ? OptionalDate(Until.Text, "Sperrende") : null;
                DunningBlock block = new(selected.PartnerId, invoice, blocked, until, note);
                await Task.Run(() => current.SaveBlockAsync(data.CompanyId,
                    data.Revision, block));
            }
            return true;
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
