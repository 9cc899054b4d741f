/*
 * Provides save dialogs for a dunning document, either as a PDF or as an editable Word or
 * OpenOffice copy. Each returns the chosen path, or null on cancel.
 */
namespace RenmeVik.Desktop.Services;

public interface IDunningDialogs
{
    string? SavePdf();
    string? SaveOffice(string extension) => null;
}

public sealed class DunningDialogs : IDunningDialogs
{
    public string? SaveOffice(string extension)
    {
        // Only ".docx" selects the Word filter. Any other extension gets the OpenOffice filter but
        // is still used as DefaultExt and as the file-name suffix.
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Bearbeitbare Kopie des gespeicherten Mahndokuments ausgeben",
            Filter = extension is ".docx"
                ? "Word-Dokument|*.docx"
                : "OpenOffice-Dokument|*.odt",
            DefaultExt = extension,
            FileName = "Mahndokument" + extension,
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? SavePdf()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Lokales Mahndokument als PDF speichern",
            Filter = "PDF-Dokument|*.pdf",
            DefaultExt = ".pdf",
            FileName = "Mahndokument.pdf",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
