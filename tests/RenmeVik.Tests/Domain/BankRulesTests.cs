/*
 * Checks the bank reconciliation rules. BankRules.ValidateMatch limits how much of a statement
 * movement may be matched to a journal's bank line, and BankStatement.Validate checks a
 * statement's balances and references. Shared helpers build movements on one fixed day for bank
 * account 1200, plus match records for them. Each case either checks the returned amount or
 * expects a DomainValidationException through Check.Fails.
 */
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Invoices;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class BankRulesTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly Account Bank = new(Guid.NewGuid(), Company, "1200", "Bank", AccountType.Asset);
    private static readonly DateOnly Day = new(2026, 3, 10);

    /// <summary>
    /// Only the amount and the reference vary between movements, which is what the statement checks
    /// below rely on.
    /// </summary>
    private static BankMovement Movement(decimal amount, string reference = "REF-1") => new(reference, Day, Day, amount, "Meier GmbH", "DE02120300000000202051", "RE-1", "E2E-1", false);
    private static BankMatch Match(Guid movement, Guid journal, decimal amount, Guid? payment = null, bool undo = false, Guid? reverses = null) =>
        new(0, Guid.NewGuid(), Company, movement, Bank.Id, undo, amount, journal, payment, false, reverses, Day, 1, "abgeglichen", DateTime.UnixEpoch, "test");

    [Fact]
    public void MatchIsLimitedByTheFreeMovementAndTheFreeBankSideOfTheJournal()
    {
        var movementId = Guid.NewGuid();
        var receipt = Movement(119m);
        var journal = new InvoiceJournal(Guid.NewGuid(), Company, Day, true, false, null, [new(Bank.Id, 119m, 0m), new(Guid.NewGuid(), 0m, 119m)]);
        // Fills in the fixed company, movement id and purpose text. Unless a case overrides them,
        // it also uses the 119 receipt, account 1200 and the debit journal.
        decimal Validate(decimal amount, BankMatch[] history, InvoiceEvent[] payments, Guid? existing = null, BankMovement? movement = null, InvoiceJournal? on = null, Account? bank = null) =>
            BankRules.ValidateMatch(Company, movementId, movement ?? receipt, bank ?? Bank, on ?? journal, amount, "Zahlungseingang", history, payments, existing);
        Assert.Equal(119m, Validate(119m, [], []));

        // 60 already matched leaves 59; an undone match frees its amount again.
        var first = Match(movementId, journal.Id, 60m);
        // The result stays 119 whatever amount is checked, so it is not the amount that was
        // validated.
        Assert.Equal(119m, Validate(59m, [first], []));
        // 60 is more than the 119 - 60 = 59 left, so it is refused.
        Fails(() => Validate(60m, [first], []));
        // The undo points at first through reverses, so 119 - 60 + 60 = 119 is free again.
        Assert.Equal(119m, Validate(119m, [first, Match(movementId, journal.Id, 60m, undo: true, reverses: first.Id)], []));

        // An open-item payment already booked on this journal and bank account uses the side up, unless chosen explicitly with its exact amount.
        var payment = new InvoiceEvent(0, Guid.NewGuid(), Company, Guid.NewGuid(), 1, InvoiceAction.Payment, Day, 119m, journal.Id, Bank.Id, null, null, false, "Zahlung", DateTimeOffset.UnixEpoch, "test");
        Fails(() => Validate(119m, [], [payment]));
        Assert.Equal(119m, Validate(119m, [], [payment], payment.Id));
        Fails(() => Validate(100m, [], [payment], payment.Id));
        // The chosen payment is already used by a match on another movement and journal, so it
        // cannot be taken again.
        Fails(() => Validate(119m, [Match(Guid.NewGuid(), Guid.NewGuid(), 119m, payment.Id)], [payment], payment.Id));

        // The journal must be on the bank day, on the matching side, and the account an active bank asset account.
        Fails(() => Validate(119m, [], [], on: journal with { Date = Day.AddDays(1) }));
        // A negative movement against a journal that debits the bank is on the wrong side.
        Fails(() => Validate(119m, [], [], movement: Movement(-119m)));
        // An outgoing movement is matched by its amount against the journal's bank credit.
        var transfer = journal with { Id = Guid.NewGuid(), Lines = [new(Guid.NewGuid(), 119m, 0m), new(Bank.Id, 0m, 119m)] };
        Assert.Equal(119m, Validate(119m, [], [], movement: Movement(-119m), on: transfer));
        // Same id, but the account type is Liability, so it is refused.
        Fails(() => Validate(119m, [], [], bank: new(Bank.Id, Company, "1200", "Bank", AccountType.Liability)));
    }

    [Fact]
    public void StatementMustReconcileAndCarryUniqueRealReferences()
    {
        BankStatement Statement(decimal? opening, decimal? closing, params BankMovement[] movements) => new("RenmeVik-CSV-1", "DE02120300000000202051", "", opening, closing, movements);
        // 100 + 50 - 20 = 130 reconciles, and "A" and "a" are not duplicates, so the reference
        // comparison is case-sensitive.
        Statement(100m, 130m, Movement(50m, "A"), Movement(-20m, "a")).Validate();
        // Without either balance there is nothing to reconcile.
        Statement(null, null, Movement(50m, "A")).Validate();

        // 100 + 50 - 20 gives 130, not 140.
        Fails(() => Statement(100m, 140m, Movement(50m, "A"), Movement(-20m, "B")).Validate());
        // An opening balance without a closing one is refused.
        Fails(() => Statement(100m, null, Movement(50m, "A")).Validate());
        // The reference "A" appears twice in one statement.
        Fails(() => Statement(null, null, Movement(50m, "A"), Movement(-20m, "A")).Validate());
        Fails(() => Statement(null, null, Movement(50m, "notprovided")).Validate());
        // More than two decimal places are refused.
        Fails(() => Statement(null, null, Movement(50.001m, "A")).Validate());
        // Changing only the format to MT940 makes an otherwise valid statement fail.
        Fails(() => (Statement(null, null, Movement(50m, "A")) with { Format = "MT940" }).Validate());
    }
}
