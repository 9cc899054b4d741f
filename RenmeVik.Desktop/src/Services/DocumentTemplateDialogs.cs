/*
 * Provides folder and file dialogs for user document templates: choosing and opening the template
 * folder, importing a Word or OpenOffice template, and saving an editable copy. The interface
 * defaults make folder choice return null and make folder opening do nothing.
 */
namespace RenmeVik.Desktop.Services;

public interface IDocumentTemplateDialogs
{
    string? Import();
    string? Export(RenmeVik.Application.Documents.DocumentTemplate template);
    string? ChooseFolder(string current) => null;
    void OpenFolder(string path) { }
}

public sealed class DocumentTemplateDialogs : IDocumentTemplateDialogs
{
    public string? ChooseFolder(string current)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Ordner für eigene Dokumentenvorlagen wählen",
            InitialDirectory = current
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// Explorer is started directly rather than through the shell, with the path passed as a
    /// separate argument.
    /// </summary>
    public void OpenFolder(string path) => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { path } });

    public string? Import()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dokumentenvorlage hinzufügen",
            Filter = "Word- oder OpenOffice-Vorlage|*.dotx;*.ott",
            CheckFileExists = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? Export(RenmeVik.Application.Documents.DocumentTemplate template)
    {
        // Any extension other than ".dotx" gets the OpenOffice filter. For built-in templates only
        // the text before the first '·' is kept, so "Rechnung · Standard" with ".dotx" suggests
        // "Rechnung.dotx".
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Bearbeitbare Vorlagenkopie speichern",
            Filter = template.Extension is ".dotx"
                ? "Word-Vorlage|*.dotx"
                : "OpenOffice-Vorlage|*.ott",
            DefaultExt = template.Extension,
            FileName = (template.BuiltIn
                ? template.Name.Split('·')[0].Trim() : template.Name) + template.Extension,
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
