/*
 * Manages a template screen: it loads templates from IDocumentTemplates into Items, tracks a
 * Selected entry, and offers commands that open or choose the storage folder and import, set as
 * default, export or remove templates through the dialogs service. Every command body runs through
 * Action, which turns the listed exception types into a Status message instead of letting them
 * escape. Reload refills Items, restores the selection by id and rewrites Status, while the
 * Selected setter refreshes the three selection-dependent commands so their enabled state follows
 * it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RenmeVik.Application.Documents;
using RenmeVik.Desktop.Services;
using System.Threading.Tasks;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DocumentTemplatesViewModel : ObservableObject
{
    private readonly IDocumentTemplates templates;
    public ObservableCollection<DocumentTemplate> Items { get; } = [];
    private DocumentTemplate? selected;
    public DocumentTemplate? Selected
    {
        get => selected;
        set { Set(ref selected, value); UseCommand.Refresh(); ExportCommand.Refresh(); RemoveCommand.Refresh(); }
    }
    private string status = "";
    public string Status { get => status; private set => Set(ref status, value); }
    public string Title { get; }
    public string Folder
    {
        get
        {
            // Only these exception types become a message string; any other exception still
            // propagates from the getter.
            try { return templates.StorageDirectory; }
            catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return "Vorlagenpfad nicht verfügbar: " + exception.Message; }
        }
    }
    public UiCommand OpenFolderCommand { get; }
    public UiCommand ChooseFolderCommand { get; }
    public UiCommand ImportCommand { get; }
    public UiCommand UseCommand { get; }
    public UiCommand ExportCommand { get; }
    public UiCommand RemoveCommand { get; }
    public DocumentTemplatesViewModel(IDocumentTemplates templates, IDocumentTemplateDialogs dialogs, Func<bool> ready, string title = "Dokumentenvorlagen")
    {
        this.templates = templates; Title = title;
        // The dialog gets the path from EnsureStorageDirectory, not from Folder, so Folder's
        // fallback message text is never passed on as a path.
        OpenFolderCommand = new UiCommand(() => Action(() => dialogs.OpenFolder(templates.EnsureStorageDirectory())), ready);
        ChooseFolderCommand = new UiCommand(() => Action(() =>
        {
            var path = dialogs.ChooseFolder(templates.EnsureStorageDirectory());
            // A null path ends the command with no change and no status update.
            if (path is null) return;
            templates.SetStorageDirectory(path);
            // Folder has no backing field, so without this notification bound views keep showing
            // the old path.
            Changed(nameof(Folder));
            Status = "Vorlagenordner gespeichert. Vorhandene eigene Vorlagen wurden kopiert; bisherige Dateien bleiben erhalten.";
        }), ready);
        // Passing the new id makes Reload select the imported template instead of the first one.
        ImportCommand = new(() => Action(() => { var path = dialogs.Import(); if (path is null) return; var t = templates.Import(path); Reload(t.Id); Status = "Vorlage als eigene lokale Kopie hinzugefügt. Für den Export als Standard wählen."; }), ready);
        // The non-null assertion relies on the can-execute check, which requires Selected to be
        // set.
        UseCommand = new(() => Action(() => { templates.Select(Selected!.Id); Status = $"Standardvorlage für {Selected.Extension} gespeichert."; }), () => ready() && Selected is not null);
        ExportCommand = new(() => Action(() => { var path = dialogs.Export(Selected!); if (path is null) return; templates.Export(Selected.Id, path); Status = "Vorlagenkopie gespeichert. Zum Bearbeiten in Word/OpenOffice über Datei → Öffnen auswählen, als DOTX/OTT speichern und anschließend wieder hinzufügen."; }), () => ready() && Selected is not null);
        // Only templates with BuiltIn false can be removed; Reload without an id then selects the
        // first remaining item.
        RemoveCommand = new(() => Action(() => { templates.Remove(Selected!.Id); Reload(); Status = "Eigene Vorlage aus der Auswahl entfernt. Die interne Kopie bleibt erhalten."; }), () => ready() && Selected is { BuiltIn: false });
        // Running the first load through Action means a failing List call shows in Status instead
        // of throwing from the constructor.
        Action(() => Reload());
    }
    /// <summary>
    /// If id is null or not found, selection falls back to the first item, or to null when List
    /// returns nothing.
    /// </summary>
    private void Reload(string? id = null) { Items.Clear(); foreach (var t in templates.List()) Items.Add(t); Selected = Items.FirstOrDefault(x => x.Id == id) ?? Items.FirstOrDefault(); Changed(nameof(Folder)); Status = $"Word: {templates.Selected(".dotx").Name} · OpenOffice: {templates.Selected(".ott").Name}"; }
    private Task Action(Action action)
    {
        // The action runs synchronously and a completed Task is returned; unlisted exception types
        // propagate to the caller.
        try { action(); } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { Status = "Vorlagenänderung nicht abgeschlossen: " + exception.Message; }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Re-evaluates all six commands, which is needed whenever the result of ready changes.
    /// </summary>
    public void Refresh() { ImportCommand.Refresh(); UseCommand.Refresh(); ExportCommand.Refresh(); RemoveCommand.Refresh(); OpenFolderCommand.Refresh(); ChooseFolderCommand.Refresh(); }
}
