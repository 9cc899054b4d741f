/*
 * Edits and saves the VAT ID of a company's invoice sender identity, filled in from the identity
 * passed to the internal constructor.
 */
using System;
using System.Threading.Tasks;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RenmeVik.AvaloniaPrototype;

public partial class InvoiceSenderWindow : LedgerOperationWindow
{
    private InvoiceSenderIdentityService? service;
    private Guid company; private int version;
    public InvoiceSenderWindow() { InitializeComponent(); }

    internal InvoiceSenderWindow(InvoiceSenderIdentityService service, CompanyInfo company, InvoiceSenderIdentity identity) : this()
    {
        this.service = service; this.company = company.Id; version = identity.Version;
        Heading.Text = company.Name;
        VatId.Text = identity.VatId;
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        // Without the internal constructor the service stays null, and saving does nothing.
        var current = service;
        if (current == null) return;
        // The VAT ID text is read on the UI thread before Task.Run moves the save to a worker
        // thread, together with the version loaded when the window opened.
        await SaveAndCloseAsync(Editor, Status, async () =>
        { var value = VatId.Text; await Task.Run(() => current.SaveAsync(company, version, value)); return true; });
    }

    private void Dismiss(object? sender, RoutedEventArgs args) => Close();
}
