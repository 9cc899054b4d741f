/*
 * Offers save dialogs for the UStVA XML export and the plain-text check report. Each returns the
 * chosen path, or null on cancel, and none writes a file.
 */
using RenmeVik.Application.Vat;
using Microsoft.Win32;

namespace RenmeVik.Desktop.Services;

public interface IVatDialogs
{
    string? SaveReport();
    /// <summary>Optional export for screen-reader-accessible local tools.</summary>
    string? SaveXml(string name) => null;
}

/// <summary>Wraps file dialogs only; callers remain responsible for calculation and confirmation.</summary>
public sealed class VatDialogs : IVatDialogs
{
    public string? SaveXml(string name)
    {
        var dialog = new SaveFileDialog
        {
            Title = "UStVA-XML lokal für Mein ELSTER speichern",
            Filter = "UStVA XML|*.xml",
            DefaultExt = ".xml",
            FileName = name,
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SaveReport()
    {
        var dialog = new SaveFileDialog
        {
            Title = "UStVA-Prüfnachweis lokal als Klartext exportieren",
            Filter = "Prüfnachweis Text|*.txt",
            DefaultExt = ".txt",
            FileName = "UStVA-Prüfnachweis.txt",
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
