/*
 * Provides a folder picker for an unpacked tax-filing client package and a save dialog for a
 * plain-text preparation report. Each returns a local path, or null on cancel.
 */
namespace RenmeVik.Desktop.Services;

/// <summary>Lokale Windows-Dateiauswahl für ELSTER/ERiC. Es wird kein Netzwerkauftrag abgesetzt.</summary>
public sealed class ElsterDialogs : IElsterDialogs
{
    public string? PackageFolder()
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Entpacktes offizielles ERiC-Paket lokal auswählen",
            Multiselect = false
        };
        // With Multiselect off, FolderName is the single folder the user chose.
        return d.ShowDialog() == true ? d.FolderName : null;
    }

    public string? SaveReport()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lokalen ELSTER-Vorbereitungsnachweis als Klartext exportieren",
            Filter = "Prüfnachweis Text|*.txt",
            DefaultExt = ".txt",
            FileName = "ELSTER-Vorbereitung-Prüfnachweis.txt",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
