/*
 * Provides file pickers and shell launches for the configuration screens: choosing a
 * chart-of-accounts PDF or a JSON chart, saving a chart, and opening a vendor product page or a
 * local PDF. The interface's standard-chart defaults fall back to the SKR03-only members, which
 * themselves default to null or to doing nothing. An implementer therefore has to supply only
 * OpenChart and SaveChart.
 */
namespace RenmeVik.Desktop.Services;

public interface IConfigurationDialogs
{
    string? OpenSkr03() => null;
    void ShowSkr03Source() { }
    void ShowSkr03Original(string path) { }
    /// <summary>
    /// The default sends any framework value to the SKR03 picker without checking it.
    /// ConfigurationDialogs replaces this with a checked version.
    /// </summary>
    string? OpenStandardChart(string framework) => OpenSkr03();
    void ShowStandardChartSource(string framework) => ShowSkr03Source();
    string? OpenChart();
    string? SaveChart();
}

public sealed class ConfigurationDialogs : IConfigurationDialogs
{
    public string? OpenStandardChart(string framework)
    {
        // Only the exact, case-sensitive strings "SKR03" and "SKR04" pass. Anything else,
        // including null, throws before any dialog appears.
        if (framework != "SKR03" && framework != "SKR04")
            throw new ArgumentException("Nicht unterstützter Kontenrahmen.");
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Unveränderte DATEV-{framework}-Original-PDF 2026 auswählen",
            Filter = "Original-PDF (*.pdf)|*.pdf",
            CheckFileExists = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public void ShowStandardChartSource(string framework)
    {
        // Maps the framework to the product key appended to the shop address. Unknown values
        // throw, as in OpenStandardChart, so no browser is started.
        var key = framework switch
        {
            "SKR03" => "kontenrahmen-datev-skr-03-11174",
            "SKR04" => "kontenrahmen-datev-skr-04-11175",
            _ => throw new ArgumentException("Nicht unterstützter Kontenrahmen.")
        };
        // UseShellExecute lets the shell hand the web address to the default browser instead of
        // trying to run it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://www.datev.de/web/de/shop/produkt-details/" + key) { UseShellExecute = true });
    }

    public string? OpenSkr03()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Eigene unveränderte DATEV-SKR03-PDF 2026 auswählen",
            Filter = "Original-PDF (*.pdf)|*.pdf",
            CheckFileExists = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public void ShowSkr03Source()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://www.datev.de/web/de/shop/produkt-details/kontenrahmen-datev-skr-03-11174")
        { UseShellExecute = true });
    }

    public void ShowSkr03Original(string path)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        { UseShellExecute = true });
    }

    public string? OpenChart()
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Lokalen GDesk-Kontenplan zur Vorschau wählen",
            Filter = "GDesk-Kontenplan (JSON)|*.json",
            CheckFileExists = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? SaveChart()
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Eigenen Kontenplan unverschlüsselt exportieren",
            Filter = "GDesk-Kontenplan (JSON)|*.json",
            FileName = "Eigener-Kontenplan.json",
            OverwritePrompt = true
        };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
