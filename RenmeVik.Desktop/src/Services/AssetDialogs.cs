/*
 * Asks the user, through a standard Windows save dialog, where to write a plain-text report, and
 * returns the chosen path or null when the dialog is cancelled.
 */
namespace RenmeVik.Desktop.Services;

public sealed class AssetDialogs : IAssetDialogs
{
    public string? SaveReport()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lokalen Anlagen-Prüfnachweis als Klartext speichern",
            Filter = "Prüfnachweis Text|*.txt",
            DefaultExt = ".txt",
            FileName = "Anlage-Prüfnachweis.txt",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
