/*
 * Provides the document UI: pickers for importing one or several receipts, a save dialog for
 * exporting an original, a small modal list for choosing among several attached documents, and
 * external previews. Preview files whose viewer starts successfully are kept in a static list and
 * disposed only when the process exits. Interface defaults let implementations without preview or
 * choice support still compile.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenmeVik.Desktop.Services;

public interface IDocumentDialogs
{
    string? OpenDocument();
    string? SaveDocument(string fileName);
    IReadOnlyList<string> OpenDocuments() => [];
    void ShowPreview(RenmeVik.Domain.Documents.OriginalDocument document)
        => throw new NotSupportedException("Belegvorschau ist nicht verfügbar.");
    Guid? ChooseDocument(IReadOnlyList<RenmeVik.Application.Documents.DocumentInfo> documents)
        => null;
}

public sealed class DocumentDialogs : IDocumentDialogs
{
    static readonly List<RenmeVik.Infrastructure.Documents.DocumentPreviewFile> previews = [];

    static DocumentDialogs()
    {
        // Registered once per process by the static constructor. An IOException from one preview
        // is swallowed, so the remaining previews are still disposed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var preview in previews)
            {
                try { preview.Dispose(); }
                catch (IOException)
                {
                    // Ein externes Programm kann die temporäre Datei noch geöffnet halten.
                }
            }
        };
    }

    public void ShowPreview(RenmeVik.Domain.Documents.OriginalDocument document)
    {
        var preview = new RenmeVik.Infrastructure.Documents.DocumentPreviewFile(document);
        try
        {
            System.Diagnostics.ProcessStartInfo start;
            // XML goes to the system Notepad with shell execution off, so it is shown as text
            // instead of going to whatever program the shell associates with .xml. ArgumentList
            // passes a path containing spaces as one argument.
            if (preview.IsXml)
            {
                var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "notepad.exe");
                start = new System.Diagnostics.ProcessStartInfo(notepad) { UseShellExecute = false };
                start.ArgumentList.Add(preview.FilePath);
            }
            else
            {
                start = new System.Diagnostics.ProcessStartInfo(preview.FilePath) { UseShellExecute = true };
            }

            // Start may return null when the shell hands the file to an already running program,
            // and using accepts that. The preview is recorded only after a successful start, so a
            // failed launch never stays in the list.
            using (System.Diagnostics.Process.Start(start))
            {
                previews.Add(preview);
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start raises Win32Exception when no program can be found or associated. The
            // preview is disposed and the error is rethrown as an IOException with a user-facing
            // message.
            preview.Dispose();
            throw new IOException("Das lokale Anzeigeprogramm konnte nicht geöffnet werden. Bitte ein passendes Programm für diesen Dateityp einrichten.", ex);
        }
        catch
        {
            // Every other failure also disposes the preview before rethrowing the original
            // exception unchanged.
            preview.Dispose();
            throw;
        }
    }

    public Guid? ChooseDocument(IReadOnlyList<RenmeVik.Application.Documents.DocumentInfo> documents)
    {
        // A running WPF application is needed for finding the owner window and for the theme
        // brushes.
        var app = System.Windows.Application.Current
                  ?? throw new InvalidOperationException("Die Belegauswahl benötigt eine aktive Oberfläche.");
        Guid? selected = null;
        var window = new Window
        {
            Title = "Beleg zur Buchung ansehen",
            Width = 640,
            Height = 360,
            MinWidth = 480,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = app.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive),
            Background = (System.Windows.Media.Brush)app.FindResource("PageBrush")
        };
        var panel = new DockPanel { Margin = new Thickness(20) };
        var heading = new TextBlock
        {
            Text = "Mehrere Belege sind zugeordnet. Einen Beleg zum Ansehen auswählen.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);

        // Preselects the first entry so the button works without first clicking in the list.
        var list = new ListBox
        {
            ItemsSource = documents,
            DisplayMemberPath = nameof(RenmeVik.Application.Documents.DocumentInfo.FileName),
            SelectedIndex = 0
        };
        list.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        list.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        list.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");

        var button = new Button
        {
            Content = "Beleg ansehen",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        button.Click += (_, _) =>
        {
            if (list.SelectedItem is RenmeVik.Application.Documents.DocumentInfo selectedDocument)
            {
                selected = selectedDocument.Id;
                // Setting DialogResult closes the modal window and ends ShowDialog. Closing the
                // window any other way leaves selected as null.
                window.DialogResult = true;
            }
        };
        DockPanel.SetDock(button, Dock.Bottom);
        panel.Children.Add(button);
        // Added last, the list fills the DockPanel space left between the heading and the button.
        panel.Children.Add(list);

        window.Content = panel;
        window.ShowDialog();
        return selected;
    }

    public string? OpenDocument()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Originalbeleg lokal importieren",
            CheckFileExists = true,
            Filter = "Belege (PDF, PNG, JPEG, TIFF, XML)|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.xml"
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public IReadOnlyList<string> OpenDocuments()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "PDFs / Scans hinzufügen – eine oder mehrere Dateien auswählen",
            CheckFileExists = true,
            Multiselect = true,
            Filter = "PDF und Scans (PDF, PNG, JPEG, TIFF)|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff"
        };
        // FileNames holds every chosen path. Cancelling yields an empty array, never null.
        return d.ShowDialog() == true ? d.FileNames : Array.Empty<string>();
    }

    public string? SaveDocument(string fileName)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Originalbeleg unverschlüsselt exportieren",
            FileName = fileName,
            Filter = "Originaldatei|*.*",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
