/*
 * Two private helpers build single-file open and save dialogs. Each public method picks one file
 * kind (ledger file, key file or older SQLite database) and differs from the others only in title,
 * filter and suggested name. Each method returns the chosen path, or null on cancel.
 */
namespace RenmeVik.Desktop.Services;

public sealed class DataFileDialogs : IDataFileDialogs
{
    static string? Open(string title, string filter)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = title, Filter = filter,
            CheckFileExists = true, Multiselect = false
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>
    /// AddExtension together with DefaultExt appends ".ledger" or ".ledgerkey" when the user types
    /// a bare name, so "Mandant" comes back as "Mandant.ledger".
    /// </summary>
    static string? Save(string title, string extension, string filter, string name)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = title, DefaultExt = extension, AddExtension = true,
            Filter = filter, FileName = name, OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? OpenLedger() =>
        Open("GDesk-Datei oder Sicherung öffnen", "GDesk-Datei (*.ledger)|*.ledger");

    public string? SaveLedger(string suggestedName) =>
        Save("Neue GDesk-Datei wählen (bestehende Dateien werden nicht überschrieben)",
             ".ledger", "GDesk-Datei (*.ledger)|*.ledger", suggestedName);

    public string? OpenKey() =>
        Open("Passende Schlüsseldatei auswählen",
             "GDesk-Schlüssel (*.ledgerkey)|*.ledgerkey");

    /// <summary>
    /// The key dialog always suggests the same fixed file name, whatever ledger it belongs to.
    /// </summary>
    public string? SaveKey() =>
        Save("Schlüsseldatei getrennt und sicher aufbewahren", ".ledgerkey",
             "GDesk-Schlüssel (*.ledgerkey)|*.ledgerkey", "GDesk-Schlüssel.ledgerkey");

    public string? OpenLegacy() =>
        Open("Bisherige lokale GDesk-Datenbank auswählen",
             "Bisherige SQLite-Datei (*.db)|*.db");
}
