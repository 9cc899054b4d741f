/*
 * Editor actions for the business screen: copying a selected invoice line or article into the line
 * input fields, flipping the active flag of articles, booking templates and recurring entries,
 * recording and exporting cancellations, running bookings and saving settings. Guards on the
 * current selection throw DomainValidationException with a user-facing message before any service
 * call. The toggle, cancellation and booking actions pass the shared Data to service and then
 * await AfterMutation. Exports ask for a target via SavePath and write only when a path comes
 * back.
 */
using System.Text.Json;
using RenmeVik.Domain.Business;
using RenmeVik.Application.Business;
using RenmeVik.Domain; using RenmeVik.Infrastructure.Business; using RenmeVik.Desktop.Services;
namespace RenmeVik.Desktop.ViewModels;
public sealed partial class BusinessViewModel : ObservableObject
{
    public async Task ReloadAsync()
    {
        // If the user declines to discard pending edits, nothing is reloaded.
        if(!ConfirmDiscard()) return;
        await LoadAsync();
    }
    public void EditLine()
    {
        if (SelectedLine is not {} a) return;
        // Rates are held in basis points, so 1900 becomes 19 before formatting.
        LineDescription=a.Description;Quantity=Money(a.Quantity);Unit=a.Unit;Price=Money(a.Price);Rate=Money(a.RateBasisPoints/100m);Category=a.Category;TaxNote=a.TaxNote;LineAccount=a.AccountId;TaxAccount=a.TaxAccountId;
        // Missing original amounts clear their fields, and the line leaves Lines so saving the
        // edit does not leave a duplicate.
        OriginalNet=a.OriginalNet.HasValue?Money(a.OriginalNet.Value):"";OriginalTax=a.OriginalTax.HasValue?Money(a.OriginalTax.Value):"";Lines.Remove(a);Touch();
    }
    public void UseArticle()
    {
        if (SelectedArticle is not { } a) return;
        // Deactivated articles are refused, and the quantity starts at 1.
        if (!a.Active) throw new DomainValidationException("Artikel ist deaktiviert.");
        LineDescription=a.Description;Unit=a.Unit;Price=Money(a.Price);Rate=Money(a.RateBasisPoints/100m);Category=a.Category;TaxNote=a.TaxNote;LineAccount=a.AccountId;TaxAccount=a.TaxAccountId;Quantity="1";
    }
    public async Task ToggleArticleAsync()
    {
        if (SelectedArticle is not { } a) throw new DomainValidationException("Artikel wählen.");
        // The string names the record type, and the new state is the inverse of the current one.
        await service.SetActiveAsync(Data,a.Id,"article",!a.Active);await AfterMutation();
    }
    public async Task ToggleBookingTemplateAsync()
    {
        if (SelectedBookingTemplate is not { } t) throw new DomainValidationException("Vorlage wählen.");
        await service.SetActiveAsync(Data,t.Id,"booking-template",!t.Active);await AfterMutation();
    }
    public async Task ToggleRecurringAsync()
    {
        if (SelectedRecurring is not { } r) throw new DomainValidationException("Wiederholung wählen.");
        await service.SetActiveAsync(Data,r.Id,"recurring",!r.Active);await AfterMutation();
    }
    public async Task RecordCancellationAsync()
    {
        if (SelectedDocument is not { } d) throw new DomainValidationException("Ausgestelltes Dokument auswählen.");
        await service.CancelAsync(Data,d.Id,Date(CancellationDate),CancellationReason,CancellationReviewed);await AfterMutation();
    }
    public async Task ExportCancellationPdfAsync()
    {
        if (SelectedDocument is not {} d) throw new DomainValidationException("Storniertes Dokument wählen.");
        // SingleOrDefault also throws if more than one cancellation record matches the document.
        var cancellation=Data.Latest<SqliteBusinessStore.BusinessCancellation>("cancellation").SingleOrDefault(x=>x.DocumentId==d.Id)??throw new DomainValidationException("Stornonachweis fehlt.");
        // A null path means the dialog was cancelled and nothing is written.
        if(SavePath("Stornonachweis exportieren","PDF (*.pdf)|*.pdf","Storno.pdf") is {} path) await WriteNew(path,cancellation.Pdf);
    }
    /// <summary>
    /// An account flagged both liquid and cash appears in both id arrays.
    /// </summary>
    public async Task SaveFinanceSettingsAsync() => await Save(company.Id,"finance",new FinanceSettings(AccountFlags.Where(x=>x.Liquid).Select(x=>x.Id).ToArray(),AccountFlags.Where(x=>x.Cash).Select(x=>x.Id).ToArray()));
    public void EditCsvProfile()
    {
        if(SelectedCsvProfile is not {} p) throw new DomainValidationException("CSV-Profil wählen.");
        // csvEditId records which profile is being edited, and a tab delimiter is shown as the
        // word Tab.
        csvEditId=p.Id;CsvName=p.Name;CsvDelimiter=p.Delimiter=="\t"?"Tab":p.Delimiter;CsvDateFormat=p.DateFormat;CsvDecimal=p.DecimalSeparator;CsvAccount=p.Account;
        CsvDateColumn=p.DateColumn;CsvValueDateColumn=p.ValueDateColumn;CsvAmountColumn=p.AmountColumn;CsvDebitColumn=p.DebitColumn;CsvCreditColumn=p.CreditColumn;
        CsvNameColumn=p.NameColumn;CsvCounterColumn=p.CounterAccountColumn;CsvPurposeColumn=p.PurposeColumn;CsvReferenceColumn=p.ReferenceColumn;CsvCurrencyColumn=p.CurrencyColumn;CsvEncoding=p.Encoding;
    }
    public async Task RunBookingAsync()
    {
        if (SelectedBookingTemplate is not {} t) throw new DomainValidationException("Vorlage wählen.");
        // A booking runs only after explicit approval, and only for the template's next date.
        if (!BookingReviewed) throw new DomainValidationException("Buchung ausdrücklich freigeben.");
        await service.RunBookingAsync(Data,t.Id,t.NextDate,true);await AfterMutation();
    }
    public async Task ExportAuditPackageAsync() { if(SavePath("Prüfungspaket (unverschlüsselt)","ZIP (*.zip)|*.zip","Pruefpaket.zip") is {} path) await WriteNew(path,await service.AuditPackageAsync(company.Id)); }
    bool MatchesNumberSeries(BusinessEvent x)
    {
        // JSON that deserializes to null does not match, and a match needs both the Kind and the
        // parsed Year to be equal.
        var series=JsonSerializer.Deserialize<NumberSeries>(x.Json);
        return series!=null&&series.Kind==Kind&&series.Year==Integer(Year);
    }
}
