/*
 * Provides save dialogs for invoice documents and a PDF preview that writes the bytes into a
 * private temporary workspace and opens that file with the shell's default viewer. Each workspace
 * that receives a preview stays in a static list. At process exit, a handler registered by the
 * static constructor disposes each one and ignores IO errors, so shutdown is not interrupted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using RenmeVik.Infrastructure.Documents;
using Microsoft.Win32;

namespace RenmeVik.Desktop.Services;

public interface IInvoiceDocumentDialogs
{
    string? Save(string extension);
    /// <summary>Displays a PDF from an exclusive workspace that lives as long as the desktop process.</summary>
    void OpenPdf(ReadOnlyMemory<byte> content)
        => throw new NotSupportedException("PDF-Vorschau nicht verfügbar.");
}

/// <summary>WPF dialogs only; callers must not pass original invoice files.</summary>
public sealed class InvoiceDocumentDialogs : IInvoiceDocumentDialogs
{
    /// <summary>
    /// The list is static and unsynchronized, shared by all instances, and grows by one per
    /// registered preview. Nothing removes entries while the process runs.
    /// </summary>
    private static readonly List<PrivateDocumentWorkspace> previews = [];

    static InvoiceDocumentDialogs()
        => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var preview in previews)
                try { preview.Dispose(); } catch (IOException) { }
        };

    public string? Save(string extension)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Erfasste Ausgangsrechnung als Dokument speichern",
            Filter = extension == ".pdf" ? "ZUGFeRD-Rechnung|*.pdf"
                : extension == ".docx" ? "Word-Dokument|*.docx" : "OpenOffice-Dokument|*.odt",
            DefaultExt = extension,
            FileName = "Rechnung" + extension,
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public void OpenPdf(ReadOnlyMemory<byte> content)
    {
        var workspace = new PrivateDocumentWorkspace(Path.Combine(Path.GetTempPath(), "RenmeVik-PDF-Vorschauen"));
        var path = Path.Combine(workspace.DirectoryPath, "Rechnung-Vorschau.pdf");
        try
        {
            File.WriteAllBytes(path, content.ToArray());
            previews.Add(workspace);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // A workspace already added to the list is left for the exit handler, so a failing
            // Process.Start does not dispose it twice. One that failed during the write is
            // disposed here.
            if (!previews.Contains(workspace)) workspace.Dispose();
            throw;
        }
    }
}
