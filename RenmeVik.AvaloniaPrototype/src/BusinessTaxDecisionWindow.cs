/*
 * Records a tax decision for one sales document. The internal constructor shows the document's
 * number, date and gross amount, offers keeping the recorded tax due date or correcting VAT by the
 * active payment allocation, and prefills today's date. Save checks the inputs and runs the
 * service's ResolveTaxAsync on a worker thread through SaveAndCloseAsync.
 */
using Avalonia.Layout;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Diagnostics;
using PDFiumCore;
using Avalonia.Markup.Xaml.Styling;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;
using Task = System.Threading.Tasks.Task;

namespace RenmeVik.AvaloniaPrototype;

public partial class BusinessTaxDecisionWindow : LedgerOperationWindow
{
    /// <summary>
    /// Only the internal constructor assigns these three fields.
    /// </summary>
    private BusinessService service = null!;
    private BusinessCatalog catalog = null!;
    private SalesDocument document = null!;
    public BusinessTaxDecisionWindow()
    {
        InitializeComponent();
    }
    internal BusinessTaxDecisionWindow(BusinessService service, BusinessCatalog catalog, SalesDocument document):this()
    {
        // The choice value true keeps the recorded due date and false requests the correction; the
        // date is written as day.month.year.
        this.service=service; this.catalog=catalog; this.document=document; Heading.Text=$"{document.Number} · {document.Date:dd.MM.yyyy} · {document.Gross:N2} EUR"; Decision.ItemsSource=new[]{new FormChoice<bool>(true,"Erfasste steuerliche Fälligkeit beibehalten"), new FormChoice<bool>(false,"Umsatzsteuer nach der aktiven Zahlungszuordnung berichtigen")}; Day.Text=DateTime.Today.ToString("dd.MM.yyyy",Program.German);
    }
    /// <summary>
    /// Returns at once if the parameterless constructor was used; a missing choice raises a
    /// validation error, and null evidence becomes an empty string.
    /// </summary>
    private async void Save(object sender, RoutedEventArgs args)
    { if(service is null||catalog is null||document is null){return;} await SaveAndCloseAsync(Editor,Status,async()=>{ if(Decision.SelectedItem is not FormChoice<bool> decision){throw new DomainValidationException("Bitte eine geprüfte Steuerentscheidung auswählen.");} var day=RequiredDate(Day.Text,"Wirksamkeitsdatum"); string evidence=Evidence.Text?.Trim()??""; await Task.Run(()=>service.ResolveTaxAsync(catalog,document.Id,decision.Value,day,evidence)); return true;}); }
    private void Dismiss(object sender, RoutedEventArgs args) => Close();
}
