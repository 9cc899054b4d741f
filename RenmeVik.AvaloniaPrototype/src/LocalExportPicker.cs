/*
 * Shows a save dialog for an export and returns a local file path, or null when the user cancels.
 * The suggested name's extension sets the file-type filter. A chosen path without an extension
 * gets it appended, and a path with a different one is rejected. A location that has no local path
 * is also rejected.
 */
using Avalonia.Platform.Storage;

using RenmeVik.Domain;

namespace RenmeVik.AvaloniaPrototype;

internal static class LocalExportPicker
{
    internal static async Task<string?> PickAsync(IStorageProvider storage, string title, string suggestedName)
    {
        var extension = Path.GetExtension(suggestedName);
        // The dialog does not ask before overwriting an existing file.
        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = extension.Length == 0 ? null :
            [
                new FilePickerFileType(extension.TrimStart('.').ToUpperInvariant()) { Patterns = ["*" + extension] }
            ],
            ShowOverwritePrompt = false
        };
        var file = await storage.SaveFilePickerAsync(options);
        try
        {
            if (file is null) return null;
            var path = file.TryGetLocalPath()
                ?? throw new DomainValidationException("Bitte einen lokalen Zielpfad wählen.");
            // With no suggested extension, any local path is accepted as it is.
            if (extension.Length == 0) return path;
            var chosenExtension = Path.GetExtension(path);
            if (chosenExtension.Length == 0) return path + extension;
            // The comparison ignores case, so report.CSV is accepted for a suggested .csv.
            if (!chosenExtension.Equals(extension, StringComparison.OrdinalIgnoreCase))
                throw new DomainValidationException("Bitte die Dateiendung " + extension + " verwenden.");
            return path;
        }
        finally
        {
            // Releases the storage item on every path, including the validation exceptions above.
            file?.Dispose();
        }
    }
}
