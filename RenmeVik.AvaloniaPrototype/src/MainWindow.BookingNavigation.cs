/*
 * Part of the main window that routes booking navigation, company reloads, incoming e-invoices and
 * tab switches, and disposes the session. The booking and reload commands all await
 * LoadCompanyAsync with saveBookingBeforeNavigation set to true.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using RenmeVik.Application.EInvoices;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window
{
    /// <summary>
    /// Four appearance choices, each pairing a stored key with its German label.
    /// </summary>
    private static readonly FormChoice<string>[] Appearances =
    [
        new("system", "Systemeinstellung"),
        new("light", "Hell"),
        new("dark", "Dunkel"),
        new("classic", "Klassisch 2003")
    ];

    /// <summary>
    /// True only when no batch draft is active and a booking draft exists.
    /// </summary>
    private bool CanDiscard()
    {
        return activeBatchDraft is null &&
               HasBookingDraft();
    }

    private Task NewBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private Task NextBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private Task PreviousBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private Task LastBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private Task FirstBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private Task RefreshBookingAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    /// <summary>
    /// Shows the billing section on the business tab before the invoice is opened there.
    /// </summary>
    private async Task OpenIncomingInvoiceAsync(EInvoiceDetail detail)
    {
        BusinessSections.SelectedItem = BillingSection;
        SelectWorkspaceTab(BusinessTab);
        await Business.OpenIncomingAsync(detail);
    }

    private Task ReloadCompanyAsync()
    {
        return LoadCompanyAsync(saveBookingBeforeNavigation: true);
    }

    private void OpenDatevTab()
    {
        SelectWorkspaceTab(DatevTab);
    }

    private void OpenVatTab()
    {
        SelectWorkspaceTab(VatTab);
    }

    /// <summary>
    /// The event-handler signature lets it be attached to a window event; with no session it does
    /// nothing.
    /// </summary>
    private void DisposeSession(object? sender, EventArgs e)
    {
        session?.Dispose();
    }
}
