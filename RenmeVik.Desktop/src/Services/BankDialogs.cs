/*
 * Lets the user pick one existing CSV or XML bank file and returns its path, or null if the dialog
 * is cancelled or closed.
 */
namespace RenmeVik.Desktop.Services;

public sealed class BankDialogs : IBankDialogs
{
    public string? OpenBankFile()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Lokale Bankdaten prüfen",
            Filter = "Bankdaten CSV / camt XML|*.csv;*.xml",
            CheckFileExists = true,
            Multiselect = false
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
