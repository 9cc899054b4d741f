/*
 * Asks where to save a booking batch CSV export, suggests a fixed file name, and returns the
 * chosen path or null on cancel.
 */
namespace RenmeVik.Desktop.Services;

public sealed class DatevDialogs : IDatevDialogs
{
    public string? SaveCsv()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "DATEV-Stapel unverschlüsselt lokal speichern",
            Filter = "DATEV-Stapel (CSV)|*.csv",
            FileName = "EXTF_Buchungsstapel.csv",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
