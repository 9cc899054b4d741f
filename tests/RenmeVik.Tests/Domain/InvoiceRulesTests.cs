using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using static RenmeVik.Domain.Invoices.InvoiceAction;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class InvoiceRulesTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly Account Debtor = new(Guid.NewGuid(), Company, "10000", "Kunde Meier", AccountType.Asset);
    private static readonly Account Bank = new(Guid.NewGuid(), Company, "1200", "Bank", AccountType.Asset);
    private static readonly Account[] Accounts = [Debtor, Bank];
    private static readonly PartnerSnapshot Customer = new BusinessPartner(Guid.NewGuid(), Company, "K-1", PartnerRole.Customer, new PartnerProfile("Meier GmbH")).Snapshot();
    private static readonly DateOnly Booked = new(2026, 3, 1);

    private static Invoice Outgoing(decimal net, decimal tax, string number = "RE-1", InvoiceNature nature = InvoiceNature.Invoice, Guid? original = null,
        DateOnly? booked = null, int version = 1, Guid? replaces = null) =>
        new(Guid.NewGuid(), Company, InvoiceKind.Outgoing, nature, number, Customer, Debtor.Id, booked ?? Booked, booked ?? Booked, new(2026, 3, 15),
            "Beratung März", "geprüft", Guid.NewGuid(), null, original, [new InvoiceLine("Beratung", net, tax, TaxCategory.OutputVat, 1900, "19 %")], version, replaces);
    private static Invoice Credit(Guid original, decimal gross, string number = "GS-1", DateOnly? booked = null) => Outgoing(gross, 0m, number, InvoiceNature.Credit, original, booked);
    private static InvoiceEvent Event(Invoice invoice, InvoiceAction action, DateOnly date, decimal amount = 0m, Guid? journal = null, Guid? cash = null, Guid? credit = null, Guid? reverses = null) =>
        new(0, Guid.NewGuid(), Company, invoice.Id, 1, action, date, amount, journal, cash, credit, reverses, action == Discount, "Vermerk", DateTimeOffset.UnixEpoch, "test");
    // A bank receipt: bank debit, customer account credit.
    private static InvoiceJournal Receipt(DateOnly date, decimal amount) => new(Guid.NewGuid(), Company, date, true, false, null, [new(Bank.Id, amount, 0m), new(Debtor.Id, 0m, amount)]);
    private static InvoiceAllocation Allocation(Invoice invoice, InvoiceAction action, decimal amount, InvoiceJournal? journal, Guid? cash = null, Guid? credit = null, bool reviewed = false) =>
        new(invoice.Id, action, amount, journal?.Id, cash, credit, default, reviewed, "Zahlung geprüft");

    [Fact]
    public void OpenItemProjectsPaymentsDiscountOffsetUndoVoidAndDueness()
    {
        var invoice = Outgoing(1000m, 190m);
        var credit = Credit(invoice.Id, 100m);
        var payment = Event(invoice, Payment, new(2026, 3, 10), 500m, Guid.NewGuid(), Bank.Id);
        List<InvoiceEvent> events =
        [
            Event(invoice, Registered, Booked), Event(credit, Registered, Booked), payment,
            Event(invoice, Discount, new(2026, 3, 12), 20m, Guid.NewGuid()),
            Event(invoice, CreditOffset, new(2026, 3, 14), 100m, credit: credit.Id)
        ];

        OpenItem At(Invoice item, int month, int day) => InvoiceRules.Project(item, events, new(2026, month, day));
        // Before registration nothing is open; on the due date 1190 - 500 - 20 - 100 = 570 is open but not overdue.
        Assert.Equal((0m, "Noch nicht wirksam"), (At(invoice, 2, 28).Remaining, At(invoice, 2, 28).Status));
        var due = At(invoice, 3, 15);
        Assert.Equal((500m, 20m, 100m, 570m, false, "Offen", new DateOnly(2026, 3, 14)), (due.Paid, due.Discount, due.Offset, due.Remaining, due.Overdue, due.Status, due.LastDate));
        Assert.True(At(invoice, 3, 16).Overdue);
        // The offset uses up the credit note as well.
        Assert.Equal((100m, "Ausgeglichen"), (At(credit, 3, 13).Remaining, At(credit, 3, 15).Status));

        // An undo counts from its own date on.
        events.Add(Event(invoice, Undo, new(2026, 3, 20), reverses: payment.Id));
        Assert.Equal(570m, At(invoice, 3, 19).Remaining);
        Assert.Equal(1070m, At(invoice, 3, 20).Remaining);
        // A void closes the item from its date on.
        events.Add(Event(invoice, InvoiceAction.Void, new(2026, 3, 25)));
        var voided = At(invoice, 3, 25);
        Assert.Equal((0m, true, false, "Erfassung aufgehoben"), (voided.Remaining, voided.Voided, voided.Overdue, voided.Status));

        // Allocations beyond the gross amount are an error, not a negative balance.
        Fails(() => InvoiceRules.Project(invoice, [Event(invoice, Payment, Booked, 1190.01m, Guid.NewGuid(), Bank.Id)], Booked));
    }

    [Fact]
    public void PaymentAndDiscountNeedAFittingUnusedJournalSide()
    {
        var invoice = Outgoing(1000m, 190m);
        InvoiceEvent[] registered = [Event(invoice, Registered, Booked)];
        DateOnly Allocate(InvoiceAction action, decimal amount, InvoiceJournal journal, Guid? cash, InvoiceEvent[]? events = null, bool reviewed = false) =>
            InvoiceRules.ValidateAllocation(Allocation(invoice, action, amount, journal, cash, reviewed: reviewed), invoice, [invoice], events ?? registered, journal, Accounts);
        // A collective receipt of 600: 550 for this customer, 50 for another one.
        var receipt = Receipt(new(2026, 3, 10), 600m) with { Lines = [new(Bank.Id, 600m, 0m), new(Debtor.Id, 0m, 550m), new(Guid.NewGuid(), 0m, 50m)] };
        Assert.Equal(receipt.Date, Allocate(Payment, 500m, receipt, Bank.Id));
        // With 500 already allocated, only 50 remain on this customer's side, although the bank side has 100 free.
        InvoiceEvent[] used = [.. registered, Event(invoice, Payment, receipt.Date, 500m, receipt.Id, Bank.Id)];
        Assert.Equal(receipt.Date, Allocate(Payment, 50m, receipt, Bank.Id, used));
        Fails(() => Allocate(Payment, 50.01m, receipt, Bank.Id, used));
        // The payment account must sit on the journal's debit side.
        Fails(() => Allocate(Payment, 50m, receipt with { Lines = [new(Guid.NewGuid(), 600m, 0m), new(Debtor.Id, 0m, 550m), new(Bank.Id, 0m, 50m)] }, Bank.Id));

        var big = Receipt(new(2026, 3, 10), 2000m);
        // More than the open 1190; a payment without a separate bank account (the customer account does not count).
        Fails(() => Allocate(Payment, 1190.01m, big, Bank.Id));
        Fails(() => Allocate(Payment, 100m, big, null));
        Fails(() => Allocate(Payment, 100m, big, Debtor.Id));
        // A discount needs the confirmed tax review and no bank account.
        Fails(() => Allocate(Discount, 100m, big, null));
        Fails(() => Allocate(Discount, 100m, big, Bank.Id, reviewed: true));
        Assert.Equal(big.Date, Allocate(Discount, 100m, big, null, reviewed: true));
        // Reversed journals, journals before the invoice booking, and payment-out journals are refused.
        Fails(() => Allocate(Payment, 100m, big with { Reversed = true }, Bank.Id));
        Fails(() => Allocate(Payment, 100m, Receipt(new(2026, 2, 28), 2000m), Bank.Id));
        Fails(() => Allocate(Payment, 100m, big with { Lines = [new(Debtor.Id, 2000m, 0m), new(Bank.Id, 0m, 2000m)] }, Bank.Id));
    }

    [Fact]
    public void CreditOffsetIsLimitedByTheCreditNotesRemainingAmount()
    {
        var invoice = Outgoing(1000m, 190m);
        var credit = Credit(invoice.Id, 300m);
        var other = Credit(Guid.NewGuid(), 50m, "GS-2");
        InvoiceEvent[] events = [Event(invoice, Registered, Booked), Event(credit, Registered, Booked)];
        DateOnly Offset(decimal amount, Invoice note, InvoiceEvent[] history, int day = 5) => InvoiceRules.ValidateAllocation(
            Allocation(invoice, CreditOffset, amount, null, credit: note.Id) with { OffsetDate = new(2026, 3, day) }, invoice, [invoice, credit, other], history, null, Accounts);
        Assert.Equal(new DateOnly(2026, 3, 5), Offset(300m, credit, events));

        // 200 of the credit are already offset, so 100.01 is too much.
        InvoiceEvent[] partly = [.. events, Event(invoice, CreditOffset, new(2026, 3, 2), 200m, credit: credit.Id)];
        Fails(() => Offset(100.01m, credit, partly));
        // Only a credit note of this invoice may be offset, and never before the last activity.
        Fails(() => Offset(10m, other, events));
        Fails(() => Offset(10m, credit, partly, 1));
    }

    [Fact]
    public void RegistrationAllowsANumberAgainOnlyAsCorrectionOfAVoidedRecordAndCapsCredits()
    {
        var invoice = Outgoing(1000m, 190m);
        InvoiceEvent[] active = [Event(invoice, Registered, Booked)];
        InvoiceEvent[] voided = [.. active, Event(invoice, InvoiceAction.Void, new(2026, 3, 5))];
        var correction = Outgoing(1000m, 190m, " re-1 ", version: 2, replaces: invoice.Id);
        InvoiceRules.ValidateRegistration(correction, [invoice], voided);
        Fails(() => InvoiceRules.ValidateRegistration(correction, [invoice], active));
        Fails(() => InvoiceRules.ValidateRegistration(Outgoing(1000m, 190m, "RE-1"), [invoice], voided));

        // Credit notes may add up to the original gross 1190, but not beyond, and not be booked before it.
        var first = Credit(invoice.Id, 600m);
        InvoiceRules.ValidateRegistration(Credit(invoice.Id, 590m, "GS-2"), [invoice, first], active);
        Fails(() => InvoiceRules.ValidateRegistration(Credit(invoice.Id, 590.01m, "GS-2"), [invoice, first], active));
        Fails(() => InvoiceRules.ValidateRegistration(Credit(invoice.Id, 10m, "GS-2", new(2026, 2, 28)), [invoice], active));

        // The invoice journal must carry exactly the gross amount on the customer account's debit side.
        InvoiceJournal Posting(decimal debit) => new(invoice.JournalEntryId, Company, Booked, true, false, null, [new(Debtor.Id, debit, 0m), new(Guid.NewGuid(), 0m, debit)]);
        InvoiceRules.ValidateInvoiceJournal(invoice, Posting(1190m));
        Fails(() => InvoiceRules.ValidateInvoiceJournal(invoice, Posting(1000m)));
    }

    [Fact]
    public void VoidWaitsForUndoOfActiveAllocationsAndUndoForItsDate()
    {
        var invoice = Outgoing(1000m, 190m);
        var payment = Event(invoice, Payment, new(2026, 3, 10), 500m, Guid.NewGuid(), Bank.Id);
        InvoiceEvent[] paid = [Event(invoice, Registered, Booked), payment];
        Fails(() => InvoiceRules.ValidateVoid(invoice, [invoice], paid, new(2026, 3, 20), "Fehlerfassung"));
        Fails(() => InvoiceRules.ValidateUndo(payment, invoice, [invoice], paid, new(2026, 3, 9), "Fehlbuchung"));
        InvoiceRules.ValidateUndo(payment, invoice, [invoice], paid, new(2026, 3, 10), "Fehlbuchung");

        InvoiceEvent[] undone = [.. paid, Event(invoice, Undo, new(2026, 3, 10), reverses: payment.Id)];
        Fails(() => InvoiceRules.ValidateUndo(payment, invoice, [invoice], undone, new(2026, 3, 20), "nochmals"));
        InvoiceRules.ValidateVoid(invoice, [invoice], undone, new(2026, 3, 20), "Fehlerfassung");
        // A credit note that still stands blocks voiding its original.
        Fails(() => InvoiceRules.ValidateVoid(invoice, [invoice, Credit(invoice.Id, 10m)], undone, new(2026, 3, 20), "Fehlerfassung"));
    }
}
