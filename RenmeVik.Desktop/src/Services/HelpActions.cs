/*
 * Collects the help-menu actions behind one interface. The website and the bundled offline help
 * open through the Windows shell, the legal view is whatever callback the constructor received,
 * and an update ZIP destination comes from a save dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RenmeVik.Desktop.Services;

/// <summary>Deliberate user navigation to publicly available program resources or a user-selected, checked update file.</summary>
public sealed class HelpActions : IHelpActions
{
    private readonly Action showLegal;
    public HelpActions(Action showLegal) => this.showLegal = showLegal;

    public void OpenWebsite() => Process.Start(new ProcessStartInfo("https://product-home.example/") { UseShellExecute = true });

    public void OpenHelp()
    {
        // The path is resolved against the application base directory, not the current directory,
        // so the page is found wherever the process started. A missing file raises
        // FileNotFoundException before the shell is asked to open it.
        var help = Path.Combine(AppContext.BaseDirectory, "Help", "index.html");
        if (!File.Exists(help))
            throw new FileNotFoundException("Die mitgelieferte Offline-Hilfe fehlt. Bitte das vollständige Programmpaket verwenden.");
        Process.Start(new ProcessStartInfo(help) { UseShellExecute = true });
    }

    public void ShowLegal() => showLegal();

    public string? SaveUpdate(string name)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Geprüftes GDesk-Update lokal speichern",
            Filter = "GDesk-Update (ZIP)|*.zip",
            DefaultExt = ".zip",
            FileName = name,
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
