namespace RenmeVik.Domain.Business;

/// <summary>Wiederkehrende Ausgangsrechnung (§ 145): erzeugt aus einer Vorlage
/// Entwürfe in Abständen.</summary>
public sealed record RecurringInvoice(Guid Id, string Name, Guid SourceDraftId, DateOnly NextDate,
    int IntervalMonths, bool Active = true, DateOnly? LastRun = null, int AnchorDay = 0);
