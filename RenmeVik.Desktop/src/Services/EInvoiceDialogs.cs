/*
 * Lets the user pick one existing XML or PDF e-invoice file and returns its path, or null if
 * cancelled.
 */
namespace RenmeVik.Desktop.Services;

public sealed class EInvoiceDialogs : IEInvoiceDialogs
{
    public string? OpenInvoice()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "E-Rechnung lokal empfangen und prüfen",
            Filter = "E-Rechnung (XML / PDF)|*.xml;*.pdf",
            CheckFileExists = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
