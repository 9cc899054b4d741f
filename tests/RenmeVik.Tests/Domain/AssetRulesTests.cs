using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;
using static RenmeVik.Domain.Assets.AssetAction;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class AssetRulesTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly Account AssetAccount = new(Guid.NewGuid(), Company, "0490", "BGA", AccountType.Asset);
    private static readonly Account Expense = new(Guid.NewGuid(), Company, "4830", "AfA", AccountType.Expense);
    private static readonly Account[] Accounts = [AssetAccount, Expense];
    // 1000 over three months from December 2025: 333.33, 333.34, 333.33.
    private static readonly AssetDefinition Laptop = new(Guid.NewGuid(), Company, "AV-1", new("Laptop", "Büro", ""), new(2025, 12, 10), new(2025, 12, 15),
        1000m, 0m, 3, AssetAccount.Id, Expense.Id, Guid.NewGuid(), 0, null, AssetRules.LinearRules, true, "Rechnung geprüft");
    private static readonly DateOnly Dec = new(2025, 12, 31), Jan = new(2026, 1, 31), Feb = new(2026, 2, 28);

    private static AssetChange Change(int version, AssetAction action, DateOnly date, decimal amount = 0m, AssetJournal? journal = null, Guid? reverses = null, bool? include = null, Guid? contra = null) =>
        new(Guid.NewGuid(), Laptop.Id, version, action, date, amount, journal?.Id, reverses, null, include, contra, "Vermerk");
    private static void Apply(AssetChange[] previous, AssetChange change, params AssetJournal[] journals) => AssetRules.Change(Laptop, previous, change, journals, Accounts);
    // Expense debit against the asset account's credit.
    private static AssetJournal Journal(DateOnly date, decimal amount) =>
        new(Guid.NewGuid(), Company, date, "AfA-" + date.DayNumber, false, null, [new(0, Expense.Id, amount, 0m), new(1, AssetAccount.Id, 0m, amount)]);

    [Fact]
    public void PlanRoundsCumulativelyAndProjectionSeparatesPlannedFromAssigned()
    {
        Assert.Equal([(Dec, 333.33m, 666.67m), (Jan, 333.34m, 333.33m), (Feb, 333.33m, 0m)],
            AssetRules.Plan(Laptop, []).Select(x => (x.Date, x.Amount, x.PlannedBookValue)));
        // A residual value stays as the final book value: base 1100 - 100 gives the same monthly amounts.
        Assert.Equal(100m, AssetRules.Plan(Laptop with { Cost = 1100m, Residual = 100m }, []).Last().PlannedBookValue);

        var december = Journal(Dec, 333.33m);
        AssetChange[] history = [Change(1, Created, Laptop.Acquired), Change(2, Depreciation, Dec, 333.33m, december)];
        var p = AssetRules.Project(Laptop, history, new(2026, 2, 15));
        // Planned: December and January; assigned: only December, which lies in the previous year.
        Assert.Equal(("Aktiv", 666.67m, 333.33m, 333.33m, 666.67m, 333.34m, 0m),
            (p.Status, p.PlannedDepreciation, p.AssignedDepreciation, p.PlannedBookValue, p.AssignedBookValue, p.YearPlan, p.YearAssigned));
        Assert.Equal(december.Id, p.Months[0].MatchedJournalId);

        var before = AssetRules.Project(Laptop, history, new(2025, 12, 1));
        Assert.Equal(("Noch nicht angeschafft", 0m, 0m), (before.Status, before.PlannedBookValue, before.AssignedBookValue));
        Assert.Equal("Noch nicht in Nutzung", AssetRules.Project(Laptop, history, new(2025, 12, 12)).Status);
        Assert.Equal("Planmäßig abgeschrieben", AssetRules.Project(Laptop, history, Feb).Status);
        Assert.Equal("Abgegangen", AssetRules.Project(Laptop, [.. history, Change(3, Retired, new(2026, 1, 20), 666.67m, include: false)], Feb).Status);

        // The residual value must stay below cost.
        Fails(() => AssetRules.Plan(Laptop with { Residual = 1000m }, []));
    }

    [Fact]
    public void DepreciationIsLinkedMonthByMonthAndOnlyTheLatestLinkCanBeUndone()
    {
        var created = Change(1, Created, Laptop.Acquired);
        Apply([], created);
        Fails(() => Apply([], Change(1, Created, Laptop.InUse)));

        var december = Journal(Dec, 333.33m);
        // Only the earliest open month, with its exact amount and a matching two-line journal.
        var january = Journal(Jan, 333.34m);
        Fails(() => Apply([created], Change(2, Depreciation, Jan, 333.34m, january), january));
        Fails(() => Apply([created], Change(2, Depreciation, Dec, 333.34m, december), december));
        var wrongDate = Journal(new(2026, 1, 1), 333.33m);
        Fails(() => Apply([created], Change(2, Depreciation, Dec, 333.33m, wrongDate), wrongDate));
        var linkDec = Change(2, Depreciation, Dec, 333.33m, december);
        Apply([created], linkDec, december);

        var linkJan = Change(3, Depreciation, Jan, 333.34m, january);
        Apply([created, linkDec], linkJan, december, january);
        // Versions are strictly sequential.
        Fails(() => Apply([created, linkDec], linkJan with { Version = 4 }, december, january));

        AssetChange[] linked = [created, linkDec, linkJan];
        // Only the latest link (January), and only with its own date.
        Fails(() => Apply(linked, Change(4, UndoDepreciation, Jan, reverses: linkDec.Id)));
        Fails(() => Apply(linked, Change(4, UndoDepreciation, Feb, reverses: linkJan.Id)));
        Apply(linked, Change(4, UndoDepreciation, Jan, reverses: linkJan.Id));
        // After the undo, January is the next open month again and the plan shows it unmatched.
        AssetChange[] undone = [.. linked, Change(4, UndoDepreciation, Jan, reverses: linkJan.Id)];
        Assert.Null(AssetRules.Plan(Laptop, undone)[1].MatchedJournalId);
        var again = Journal(Jan, 333.34m);
        Apply(undone, Change(5, Depreciation, Jan, 333.34m, again), again);

        // An asset with active links cannot be voided; a fresh one can, and nothing follows a void.
        Fails(() => Apply(linked, Change(4, Voided, Feb)));
        var voided = Change(2, Voided, Feb);
        Apply([created], voided);
        Fails(() => Apply([created, voided], Change(3, Metadata, Feb) with { Profile = new("Laptop", "Lager", "") }));
    }

    [Fact]
    public void RetirementBooksOutTheRemainingBookValueOfTheLinkedMonths()
    {
        var created = Change(1, Created, Laptop.Acquired);
        var december = Journal(Dec, 333.33m);
        AssetChange[] history = [created, Change(2, Depreciation, Dec, 333.33m, december)];
        var retireOn = new DateOnly(2026, 1, 20);

        // Without the retirement month only December counts: 1000 - 333.33 = 666.67 remain.
        Assert.Equal(666.67m, AssetRules.RetirementAmount(Laptop, history, retireOn, false));
        // With it, January's depreciation must be linked first.
        Fails(() => AssetRules.RetirementAmount(Laptop, history, retireOn, true));
        // Retiring before acquisition is impossible; an unused asset keeps its full cost.
        Fails(() => AssetRules.RetirementAmount(Laptop, [created], new(2025, 12, 9), false));
        Assert.Equal(1000m, AssetRules.RetirementAmount(Laptop, [created], new(2025, 12, 12), false));

        var disposal = Journal(retireOn, 666.67m);
        var retire = Change(3, Retired, retireOn, 666.67m, disposal, include: false, contra: Expense.Id);
        Apply(history, retire, december, disposal);
        Fails(() => Apply(history, retire with { Amount = 666.66m }, december, disposal));
        Fails(() => Apply(history, retire with { ContraAccountId = null }, december, disposal));
        // While retired no depreciation can be linked; the retirement is undone with its own date.
        AssetChange[] retired = [.. history, retire];
        var january = Journal(Jan, 333.34m);
        Fails(() => Apply(retired, Change(4, Depreciation, Jan, 333.34m, january), january));
        Fails(() => Apply(retired, Change(4, UndoRetirement, Jan, reverses: retire.Id)));
        Apply(retired, Change(4, UndoRetirement, retireOn, reverses: retire.Id));

        // A fully depreciated asset leaves with zero and must not carry a zero journal.
        var jan = Journal(Jan, 333.34m);
        var feb = Journal(Feb, 333.33m);
        AssetChange[] full = [.. history, Change(3, Depreciation, Jan, 333.34m, jan), Change(4, Depreciation, Feb, 333.33m, feb)];
        var end = new DateOnly(2026, 3, 5);
        Apply(full, Change(5, Retired, end, include: true));
        var zero = Journal(end, 1m);
        Fails(() => Apply(full, Change(5, Retired, end, journal: zero, include: true, contra: Expense.Id), zero));
    }
}
