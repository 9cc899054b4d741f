using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

// Fenster für potenziell lange Textausgaben (z. B. Prüfnachweis) in einem selektierbaren,
// schreibgeschützten Textfeld. Die Datei wird erst NACH der Auswahl im Speichern-Dialog erzeugt,
// eine abgebrochene Auswahl hinterlässt keine Datei.
public partial class TextOutputWindow : Window
{
    private Func<string, Task>? export;
    private string fileName = "";
    // Während des Speicherns sind Schließen und ein zweites Speichern gesperrt.
    private bool saving;

    public TextOutputWindow() {
        InitializeComponent();
        // Or-assignment keeps a cancel already set by another handler, so closing is blocked only
        // while saving.
        Closing += (_, args) => args.Cancel |= saving;
    }

    internal TextOutputWindow(string title, string content, string fileName = "",
        Func<string, Task>? export = null) : this() {
        Title = title;
        Body.Text = content;
        this.fileName = fileName;
        this.export = export;
        ExportButton.IsVisible = export is not null;
    }

    private async void Save(object? sender, RoutedEventArgs args) {
        Func<string, Task>? write = export;
        // Stops a second click from starting another save while the picker or the write is still
        // awaited.
        if (saving || write is null) return;
        saving = true;
        ExportButton.IsEnabled = DoneButton.IsEnabled = false;
        try {
            string? path =
                await LocalExportPicker.PickAsync(StorageProvider, "Unverschlüsselte Textkopie speichern", fileName);
            // A cancelled picker returns null, and finally still re-enables both buttons.
            if (path is null) return;
            // The write runs on a pool thread so the window stays responsive; the status lines
            // after it run back on the UI thread.
            await Task.Run(() => write(path));
            Status.Text = "Datei gespeichert · " + System.IO.Path.GetFileName(path);
            Status.IsVisible = true;
        } catch (Exception ex) when (LocalStorageErrors.IsExpected(ex)) {
            Status.Text = LocalStorageErrors.Describe(ex);
            Status.IsVisible = true;
        } finally {
            saving = false;
            ExportButton.IsEnabled = DoneButton.IsEnabled = true;
        }
    }

    private void Dismiss(object? sender, RoutedEventArgs args) { Close(); }
}
