using RenmeVik.Domain.Bookings;

namespace RenmeVik.Domain.Business;

/// <summary>Wiederkehrende Buchung (§ 145): ein festes Journal in Abständen.</summary>
public sealed record BookingTemplate(Guid Id, string Name, DateOnly NextDate, int IntervalMonths,
    string DocumentPrefix, string Description, IReadOnlyList<JournalLine> Lines, bool Active = true,
    DateOnly? LastRun = null, int AnchorDay = 0);
