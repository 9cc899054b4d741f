/*
 * Fills the view's text blocks from an optional e-invoice assessment: the status finding, a
 * formatted invoice overview, the field dump, the raw XML and a report of hashes and per-engine
 * check results. A null assessment shows a selection prompt and a fallback overview, and leaves
 * fields, XML and report empty.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using RenmeVik.Domain.EInvoices;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Shows the supplier's invoice together with retained checks and code values from that invoice.</summary>
public partial class EInvoiceAssessmentView : UserControl
{
    public EInvoiceAssessmentView() => InitializeComponent();

    internal void ShowAssessment(EInvoiceAssessment? assessment)
    {
        Finding.Text = assessment is null
            ? "Wähle einen Prüfstand."
            : $"{EInvoiceAssessment.Label(assessment.Status)} · {assessment.Explanation}";
        // The reading can be null even when an assessment exists; the overview then shows the
        // fallback message.
        EInvoiceReading? reading = assessment?.Reading;
        if (reading is not null)
        {
            // G29 drops trailing zeros from decimals, so a quantity of 2.500 shows as 2.5.
            var lines = string.Join("\n", reading.Lines.Select(line => $"{line.Id} · {line.Description} · {line.Quantity:G29} {line.Unit} · {line.Net:G29} {reading.Currency}"));
            Overview.Text = $"{reading.Syntax} · {reading.Profile}\n{reading.Number} · {reading.IssueDate} · Dokumentart-Code {reading.TypeCode}\n\n"
                + $"Lieferant\n{reading.Seller}\n\nEmpfänger\n{reading.Buyer}\n\n"
                + $"Netto {reading.Net:G29} · Steuer {reading.Tax:G29} · Brutto {reading.Gross:G29} · Zahlbetrag {reading.Payable:G29} {reading.Currency}\n\n{lines}";
        }
        else
        {
            Overview.Text = "Die Prüfung lieferte keine strukturierte Rechnungsansicht.";
        }
        Fields.Text = assessment?.Reading?.CompleteFields ?? "";
        Xml.Text = assessment?.Reading?.XmlText ?? "";
        // An incomplete check is labelled "Unvollständig" whatever its Accepted flag says. Only
        // completed checks show passed or rejected.
        Report.Text = assessment is null ? "" : $"Regelstand {assessment.Rules}\nPrüfpaket-SHA-256 {assessment.RuleSetHash}\nOriginal-SHA-256 {assessment.InputHash}\nXML-SHA-256 {assessment.XmlHash}\nEingebettete Datei {assessment.EmbeddedName}\n\n"
            + string.Join("\n\n", assessment.Checks.Select(check => $"{check.Engine} · {(!check.Completed ? "Unvollständig" : check.Accepted ? "Bestanden" : "Abgewiesen")}\n{check.Report}"));
    }
}
