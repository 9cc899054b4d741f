/*
 * A modal Avalonia window that gathers local file paths for one ledger operation, fixed when it is
 * built, and closes with a LedgerFileSelection. The constructor sets which panels, labels and
 * suggested paths appear for the chosen LedgerFileAction. The browse handlers all run through
 * ChooseAsync, which opens a save or an open picker. The shared picking flag lets only one picker
 * run at a time and makes Accept do nothing while one is open. Accept checks each path: new
 * targets must not exist and sources must exist. On an expected storage error it shows the message
 * and stays open instead of closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using RenmeVik.Infrastructure.DataFiles;
using RenmeVik.Infrastructure.Persistence;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>What a LedgerFileDialog asks for: the file operation it selects paths for.</summary>
internal enum LedgerFileAction { Create, Restore, ConvertLegacy, Switch, Backup, ExportKey }

/// <summary>Fixed-mode Avalonia Dateidialog for create, restore, switch, backup, legacy conversion, and key export.</summary>
public partial class LedgerFileDialog : Window
{
    /// <summary>
    /// Shared picker filters; ChooseAsync uses the key filter for key files, the legacy filter only
    /// for a ConvertLegacy source, and the ledger filter otherwise.
    /// </summary>
    private static readonly FilePickerFileType LedgerFiles = new("GDesk-Dateien")
    {
        Patterns = ["*.ledger"]
    };

    private static readonly FilePickerFileType LedgerKeys = new("GDesk-Schlüssel")
    {
        Patterns = ["*.ledgerkey"]
    };

    private static readonly FilePickerFileType LegacyFiles = new("Bisherige Buchhaltungsdateien")
    {
        Patterns = ["*.db"]
    };

    /// <summary>
    /// Set only by the parameterized constructor; with the parameterless one it keeps the default
    /// enum value, Create.
    /// </summary>
    private readonly LedgerFileAction action;
    /// <summary>
    /// True from the start of a picker until it finishes, including on failure, so a second picker
    /// or Accept is ignored meanwhile.
    /// </summary>
    private bool picking;

    /// <summary>Required by the Avalonia XAML loader.</summary>
    public LedgerFileDialog() => InitializeComponent();
    /// <summary>Creates a complete mode-specific Ledger file selection dialog.</summary>
    internal LedgerFileDialog(LedgerFileAction action, string path = null, string key = null, bool encrypted = true) : this()
    {
        this.action = action;
        // The source panel appears only for Restore and ConvertLegacy, and the key panel is hidden
        // only for Backup and ExportKey.
        SourcePanel.IsVisible = action is LedgerFileAction.Restore or LedgerFileAction.ConvertLegacy;
        SourceLabel.Content = action == LedgerFileAction.ConvertLegacy ? "Bisherige Buchhaltungsdatei (.db)" : "Vorhandene Sicherung (.ledger)";
        KeyPanel.IsVisible = action is LedgerFileAction.Create or LedgerFileAction.Restore or LedgerFileAction.Switch or LedgerFileAction.ConvertLegacy;
        KeyLabel.Content = action switch
        {
            LedgerFileAction.Restore => "Portable Schlüsseldatei für verschlüsselte Sicherungen (.ledgerkey)",
            LedgerFileAction.Switch => "Portable Schlüsseldatei (.ledgerkey), falls benötigt",
            _ => "Neue Schlüsseldatei (.ledgerkey)"
        };
        DestinationLabel.Content = action switch
        {
            LedgerFileAction.ExportKey => "Neue Schlüsseldatei (.ledgerkey)",
            LedgerFileAction.Switch => "Andere Buchhaltungsdatei (.ledger)",
            _ => "Neue Buchhaltungsdatei (.ledger)"
        };
        (Title, Instructions.Text) = action switch
        {
            LedgerFileAction.Create => ("Buchhaltung anlegen", "Wähle zwei neue Dateien für die verschlüsselte Buchhaltung und ihren Schlüssel."),
            LedgerFileAction.Restore => ("Sicherung wiederherstellen", "Wähle die Sicherung und eine neue Zieldatei. Bei einer verschlüsselten Sicherung wähle auch den portablen Schlüssel."),
            LedgerFileAction.Backup => ("Sicherung erstellen", encrypted ? "Die Sicherung wird mit dem Schlüssel der geöffneten Buchhaltung verschlüsselt." : "Die neue Sicherung ist wie die geöffnete Buchhaltung ohne Schlüssel lesbar."),
            LedgerFileAction.ConvertLegacy => ("Bisherige .db übernehmen", "Die bisherige Datei bleibt erhalten. GDesk erstellt eine neue verschlüsselte Buchhaltungsdatei und einen portablen Schlüssel."),
            LedgerFileAction.Switch => ("Datei wechseln", "Verschlüsselte Dateien brauchen den hinterlegten Schlüssel oder die passende portable Schlüsseldatei."),
            _ => ("Schlüssel exportieren", "Die exportierte Schlüsseldatei kann die verschlüsselte Buchhaltung öffnen. Bewahre sie getrennt auf.")
        };
        AcceptButton.Content = Title;
        EncryptFile.IsVisible = action == LedgerFileAction.Create;
        // Create starts with encryption on; ChooseProtection later shows or hides the key panel
        // when the box changes.
        if (EncryptFile.IsVisible) EncryptFile.IsChecked = true;
        // Only Restore takes the caller's path and key as prefilled source and key.
        if (action == LedgerFileAction.Restore)
        {
            SourcePath.Text = path;
            KeyPath.Text = key;
        }
        else if ((action is LedgerFileAction.Backup or LedgerFileAction.ExportKey) && path != null)
        {
            // The suggestion sits next to the open file with a timestamp suffix, so Backup of
            // /data/Firma.ledger proposes /data/Firma.Sicherung-yyyyMMdd-HHmmss.ledger.
            var suffix = action == LedgerFileAction.Backup
                ? ".Sicherung-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".ledger"
                : ".Schluessel-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".ledgerkey";
            DestinationPath.Text = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + suffix);
        }
    }

    private async void ChooseSource(object sender, RoutedEventArgs e) => await ChooseAsync(SourcePath, output: false, key: false);

    /// <summary>
    /// Create and ConvertLegacy need a new key file, so they get a save picker; Restore and Switch
    /// open an existing key.
    /// </summary>
    private async void ChooseKey(object sender, RoutedEventArgs e) => await ChooseAsync(KeyPath, action is LedgerFileAction.Create or LedgerFileAction.ConvertLegacy, true);
    /// <summary>
    /// Switch opens an existing ledger, while every other action saves a new file; only ExportKey
    /// asks for a key-type destination.
    /// </summary>
    private async void ChooseDestination(object sender, RoutedEventArgs e) => await ChooseAsync(DestinationPath, action != LedgerFileAction.Switch, action == LedgerFileAction.ExportKey);
    private async Task ChooseAsync(TextBox target, bool output, bool key)
    {
        if (picking) return;
        picking = true;
        // Only the ConvertLegacy source picker looks for .db files.
        var legacy = !output && !key && action == LedgerFileAction.ConvertLegacy;
        var type = key ? LedgerKeys : legacy ? LegacyFiles : LedgerFiles;
        try
        {
            // The overwrite prompt is off because CheckNew in Accept already rejects any existing
            // path. The open picker takes only the first selected file.
            using var selected = output
                ? await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Neue Datei auswählen",
                    SuggestedFileName = target.Text is { Length: > 0 } current ? Path.GetFileName(current) : null,
                    DefaultExtension = key ? "ledgerkey" : "ledger",
                    FileTypeChoices = [type],
                    ShowOverwritePrompt = false
                })
                : (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = key ? "Schlüsseldatei auswählen" : action == LedgerFileAction.Switch || legacy ? "Buchhaltungsdatei auswählen" : "Sicherung auswählen",
                    FileTypeFilter = [type]
                })).FirstOrDefault();
            // A cancelled picker yields null and leaves the box unchanged, while a picked item
            // with no local path throws instead of filling it.
            if (selected != null) target.Text = selected.TryGetLocalPath() ?? throw new ArgumentException("Bitte eine lokale Datei auswählen.");
        }
        catch (Exception error) when (LocalStorageErrors.IsExpected(error)) { ShowError(error); }
        finally { picking = false; }
    }

    private void Accept(object sender, RoutedEventArgs e)
    {
        // Ignored while a picker is still open, so a half-finished choice is never submitted.
        if (picking) return;
        try
        {
            // Switch must point at an existing ledger; every other destination must be a new
            // .ledger path, or a new .ledgerkey path for ExportKey.
            var destination = action == LedgerFileAction.Switch
                ? CheckExisting(DestinationPath.Text, ".ledger")
                : CheckNew(DestinationPath.Text, action == LedgerFileAction.ExportKey ? ".ledgerkey" : ".ledger");
            var source = action switch
            {
                LedgerFileAction.Restore => CheckExisting(SourcePath.Text, ".ledger"),
                LedgerFileAction.ConvertLegacy => CheckExisting(SourcePath.Text, ".db"),
                _ => null
            };
            // The checkbox only counts for Create; every other action reports encrypted as true.
            var encrypted = action != LedgerFileAction.Create || EncryptFile.IsChecked == true;
            // Encrypted Create and ConvertLegacy require a new key path. Restore and Switch accept
            // an optional existing key, and a blank box gives null. All other cases, including
            // unencrypted Create, give null.
            var key = action switch
            {
                LedgerFileAction.Create when encrypted => CheckNew(KeyPath.Text, ".ledgerkey"),
                LedgerFileAction.ConvertLegacy => CheckNew(KeyPath.Text, ".ledgerkey"),
                LedgerFileAction.Restore or LedgerFileAction.Switch when !string.IsNullOrWhiteSpace(KeyPath.Text) => CheckExisting(KeyPath.Text, ".ledgerkey"),
                _ => null
            };
            // Any failed check throws before this point, so the window stays open with the error
            // shown instead of closing.
            Close(new LedgerFileSelection(destination, key, source, encrypted));
        }
        catch (Exception error) when (LocalStorageErrors.IsExpected(error)) { ShowError(error); }
    }

    private void ChooseProtection(object sender, RoutedEventArgs e)
    {
        // Acts only for Create, and the null check covers calls made before the named controls
        // exist.
        if (action != LedgerFileAction.Create || KeyPanel == null) return;
        KeyPanel.IsVisible = EncryptFile.IsChecked == true;
        Instructions.Text = KeyPanel.IsVisible
            ? "GDesk erstellt eine verschlüsselte Buchhaltungsdatei und eine neue portable Schlüsseldatei."
            : "Die neue Buchhaltungsdatei und ihre Sicherungen sind ohne Schlüssel lesbar.";
    }

    /// <summary>
    /// Closing without an argument ends the dialog with no selection.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e) => Close();
    private void ShowError(Exception error)
    {
        // Replaces any earlier message, because one error text block is reused.
        ErrorMessage.Text = LocalStorageErrors.Describe(error);
        ErrorMessage.IsVisible = true;
    }

    /// <summary>
    /// Null text becomes an empty string, and the trimmed path is normalized with the given
    /// extension. The result is rejected if a file or a directory already holds that path.
    /// </summary>
    private static string CheckNew(string path, string extension)
    {
        var value = LocalFilePaths.Normalize(path?.Trim() ?? "", extension);
        if (File.Exists(value) || Directory.Exists(value)) throw new LedgerFileException("Die Zieldatei existiert bereits. Bitte einen neuen Dateinamen wählen.");
        return value;
    }

    /// <summary>
    /// Only a file counts as found, so a directory at the normalized path is reported as missing.
    /// </summary>
    private static string CheckExisting(string path, string extension)
    {
        var value = LocalFilePaths.Normalize(path?.Trim() ?? "", extension);
        if (!File.Exists(value)) throw new FileNotFoundException("Die ausgewählte Datei wurde nicht gefunden.");
        return value;
    }
}
