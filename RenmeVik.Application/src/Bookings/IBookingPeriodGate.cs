
/*
 * Answers whether a company's booking period is open on a given day.
 */
namespace RenmeVik.Application.Bookings;

public interface IBookingPeriodGate
{
    Task<bool> IsOpenAsync(Guid companyId,DateOnly day,CancellationToken cancellationToken);
}
