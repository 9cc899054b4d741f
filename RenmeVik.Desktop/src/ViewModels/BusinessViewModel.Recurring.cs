/*
 * Turns form fields into domain records (number series, recurring invoices, EÜR adjustments,
 * documents) and persists each through Save under an entity id and a kind string. Other commands
 * generate a recurring invoice or export the EÜR and finance tables. Small records for table rows
 * and choices follow.
 */
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Business;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    private async Task SaveSeriesAsync()
    {
        // Takes the latest event per series entity and reuses the id of the series of this kind
        // and year, so saving updates that series instead of adding a second one; otherwise a new
        // id is used.
        var series = new NumberSeries(Kind, SeriesPrefix, Integer(Year), Integer(SeriesNext));
        // A series event whose JSON deserializes to null fails the pattern and is skipped; if
        // several entities match kind and year, the first group in event order is reused.
        var current = Data.Events.Where(x => x.Kind == "series").GroupBy(x => x.EntityId).Select(x => x.Last()).FirstOrDefault(x => JsonSerializer.Deserialize<NumberSeries>(x.Json) is { } s && s.Kind == series.Kind && s.Year == series.Year);
        await Save(current?.EntityId ?? Guid.NewGuid(), "series", series);
    }

    private async Task CreateRecurringAsync()
    {
        // Throws before anything is saved when no document is selected; the template date is
        // passed twice, whole and as its day of month.
        var template = SelectedDocument ?? throw
            new DomainValidationException("Rechnungsvorlage wählen.");
        var recurring = new RecurringInvoice(Guid.NewGuid(), TemplateName,
            template.Id, Date(TemplateDate), Integer(Interval), true, null, Date(TemplateDate).Day);
        await Save(recurring.Id, "recurring", recurring);
    }

    private async Task GenerateRecurringAsync()
    {
        var recurring = SelectedRecurring ?? throw
            new DomainValidationException("Wiederholung wählen.");
        // Generation is keyed by the recurring id and its stored next date; AfterMutation runs
        // only if generation completes without throwing.
        await service.GenerateRecurringAsync(Data, recurring.Id, recurring.NextDate);
        await AfterMutation();
    }

    private async Task ExportEuerAsync()
    {
        var report = BuildEuer();
        // Export is refused while any mapping is unassigned, so a partial EÜR table is never
        // written.
        if (report.Unassigned.Count > 0) throw new
            DomainValidationException("EÜR hat ungeklärte Zuordnungen. Diese zuerst ergänzen.");
        await ExportTableAsync(report.Table);
    }

    private async Task AddEuerAdjustmentAsync()
    {
        var adjustment = new EuerAdjustment(Guid.NewGuid(), Integer(Year),
            EuerPosition, EuerDescription, Treatment,
            Decimal(AdjustmentAmount), AdjustmentEvidence);
        await Save(adjustment.Id, "euer-adjustment", adjustment);
    }

    private async Task SaveDocumentAsync()
    {
        var document = Draft();
        await Save(document.Id, "document", document);
    }

    private async Task ExportFinanceAsync()
    {
        // Refreshes first so the exported table is built from current finance data rather than a
        // stale view.
        await RefreshFinanceAsync();
        await ExportTableAsync(FinanceTable());
    }
}

public sealed record CashMovementRow(DateOnly Date, string Number,
    string Description, decimal Receipt, decimal Payment, decimal Balance);

public sealed record BusinessChoice(Guid Id, string Label);

public sealed record EuerMappingRow(string Account, int Year, string Position,
    string Description, string Treatment);
