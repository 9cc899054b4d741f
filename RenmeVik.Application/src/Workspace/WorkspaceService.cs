/*
 * Company workspace operations that hand persistence to the injected IWorkspaceStore, mostly as
 * straight pass-throughs. Creating companies and accounts adds new ids and length checks first.
 * ValidateDraft checks a booking command only against a snapshot the caller already loaded through
 * LoadAsync. Its result is therefore only as current as that load. It returns an empty string when
 * every check passes, otherwise the first failing message.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Periods;
using RenmeVik.Application.Bookings;

namespace RenmeVik.Application.Workspace;

public sealed class WorkspaceService(IWorkspaceStore store)
{
    public Task<IReadOnlyList<CompanyInfo>> GetCompaniesAsync(CancellationToken ct = default) => store.GetCompaniesAsync(ct);
    public Task<WorkspaceSnapshot> LoadAsync(Guid companyId, CancellationToken ct = default) => store.LoadAsync(companyId, ct);

    public async Task<CompanyInfo> CreateCompanyAsync(string name, CancellationToken ct = default)
    {
        // The length is measured after trimming, so "  a  " is stored as "a", and 241 non-space
        // characters are rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 240) throw new DomainValidationException("Ein Mandantenname mit höchstens 240 Zeichen ist erforderlich.");
        var company = new CompanyInfo(Guid.NewGuid(), name.Trim()); await store.AddCompanyAsync(company, ct); return company;
    }
    public Task AddAccountAsync(Guid companyId, string number, string name, AccountType type, CancellationToken ct = default)
    {
        var account = new Account(Guid.NewGuid(), companyId, number, name, type, true);
        // Checks account.Name rather than name, so the limit applies to whatever value Account
        // stores.
        if (account.Name.Length > 240) throw new DomainValidationException("Die Kontobezeichnung darf höchstens 240 Zeichen haben.");
        return store.AddAccountAsync(account, ct);
    }
    public Task SetAccountActiveAsync(Guid companyId, Guid accountId, bool active, CancellationToken ct = default) => store.SetAccountActiveAsync(companyId, accountId, active, ct);
    public Task AddFiscalYearAsync(Guid companyId, DateOnly start, DateOnly end, CancellationToken ct = default) => store.AddFiscalYearAsync(new FiscalYear(Guid.NewGuid(), companyId, start, end, false), ct);
    public Task AddPeriodAsync(FiscalYear year, DateOnly start, DateOnly end, CancellationToken ct = default) => store.AddPeriodAsync(new AccountingPeriod(Guid.NewGuid(), year, start, end, false), ct);
    public Task SetYearClosedAsync(Guid companyId, Guid yearId, bool closed, CancellationToken ct = default) => store.SetYearClosedAsync(companyId, yearId, closed, ct);
    public Task SetPeriodClosedAsync(Guid companyId, Guid periodId, bool closed, CancellationToken ct = default) => store.SetPeriodClosedAsync(companyId, periodId, closed, ct);

    public static string ValidateDraft(CreateBookingCommand command, WorkspaceSnapshot snapshot)
    {
        try
        {
            // The entry is built only to validate it and is then discarded. A
            // DomainValidationException thrown here becomes the returned message through the
            // catch.
            var entry = JournalEntry.Create(command.CompanyId, command.BookingDate, command.DocumentNumber, command.Description, command.Lines);
            if (entry.DocumentNumber.Length > 100 || entry.Description.Length > 500) return "Belegnummer höchstens 100, Buchungstext höchstens 500 Zeichen.";
            // The ceiling is long.MaxValue divided by 100, so the total still fits as a signed
            // 64-bit count of cents.
            if (entry.TotalDebit > 92_233_720_368_547_758.07m || entry.TotalCredit > 92_233_720_368_547_758.07m) return "Die Buchungssumme überschreitet den lokalen Centwertebereich.";
            // Each line's account must be in the snapshot, belong to the command's company and be
            // active. A single miss rejects the whole draft.
            if (command.Lines.Any(x => !snapshot.Accounts.Any(a => a.Id == x.AccountId && a.CompanyId == command.CompanyId && a.IsActive)))
                return "Bitte nur aktive Konten des gewählten Mandanten verwenden.";
            // Both date bounds are inclusive, so a booking on a period's EndsOn passes if that
            // period and its year are open.
            if (!snapshot.Periods.Any(x => !x.IsClosed && !x.YearClosed && command.BookingDate >= x.StartsOn && command.BookingDate <= x.EndsOn))
                return "Für das Buchungsdatum fehlt eine offene Buchungsperiode oder das Geschäftsjahr ist gesperrt.";
            // An empty string means every check passed.
            return "";
        }
        catch (DomainValidationException ex) { return ex.Message; }
    }
}
