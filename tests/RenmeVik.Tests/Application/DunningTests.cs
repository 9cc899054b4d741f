using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Dunning;
using RenmeVik.Domain.Partners;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Application;

public class DunningTests
{
    private static readonly Guid Company = Guid.NewGuid();
    private static readonly PartnerSnapshot Customer = new BusinessPartner(Guid.NewGuid(), Company, "K-1", PartnerRole.Customer,
        new PartnerProfile("Meier GmbH", street: "Bahnhofstr. 5", postalCode: "80335", city: "München")).Snapshot();
    // The default templates: reminder after 1 day, dunning after 7, repeated dunning after 14.
    private static readonly DunningSettings Settings = DunningRules.Defaults("Muster GmbH") with
        { Address = "Hauptstr. 1\n10115 Berlin", PaymentInstructions = "IBAN DE02120300000000202051", Note = "Vorlagen geprüft" };

    private static DunningItem Item(decimal remaining = 690m) => new(Guid.NewGuid(), Company, Customer.PartnerId, "RE-1", new(2026, 2, 1), new(2026, 2, 1), new(2026, 3, 1),
        1190m, 500m, 0m, 0m, remaining, 0m, false, false, false, false, true, true, Customer, Customer, 1, []);
    // Exclusion text of the item on the given day of March 2026.
    private static string Exclusion(DunningItem item, int day, int stage = 2, params DunningBlock[] blocks) =>
        DunningService.Candidates(new(Company, "Muster GmbH", 1, 1, Settings, [item], blocks, [], [], "fp"), new(2026, 3, day), stage).Single().Exclusion;

    [Fact]
    public void CandidatesAreExcludedUntilTheStagesOverdueDaysAndWhileBlockedOrNotOpen()
    {
        var item = Item();
        // Due 1 March: stage 2 needs 7 days overdue, stage 1 one day.
        Assert.Equal("", Exclusion(item, 8));
        Assert.StartsWith("Fälligkeit", Exclusion(item, 7));
        Assert.Equal("", Exclusion(item, 2, 1));
        Assert.Equal("Geprüfte Vorlagen zuerst speichern.", Exclusion(item, 8, 4));

        // The first failing reason wins: voided before settled.
        Assert.Equal("Rechnung ist ausgeglichen.", Exclusion(Item(0m), 8));
        Assert.StartsWith("Rechnung aufgehoben", Exclusion(Item(0m) with { Voided = true }, 8));
        Assert.StartsWith("Kunde oder Personenkonto", Exclusion(item with { ActiveAccount = false }, 8));
        Assert.StartsWith("Unverrechnete", Exclusion(item with { UnallocatedCredits = 10m }, 8));
        Assert.StartsWith("OP-Änderungen", Exclusion(item with { LaterChanges = true }, 8));

        // Blocks: a customer block holds through its last day; for an invoice the latest entry counts,
        // and releasing the invoice does not lift a customer-wide block.
        const string Blocked = "Aktive Kunden- oder Rechnungsmahnsperre.";
        var customerBlock = new DunningBlock(Customer.PartnerId, null, true, new(2026, 3, 10), "Klärung");
        Assert.Equal(Blocked, Exclusion(item, 10, 2, customerBlock));
        Assert.Equal("", Exclusion(item, 11, 2, customerBlock));
        var invoiceBlock = new DunningBlock(Customer.PartnerId, item.InvoiceId, true, null, "Reklamation");
        var release = invoiceBlock with { Blocked = false, Note = "geklärt" };
        Assert.Equal(Blocked, Exclusion(item, 20, 2, invoiceBlock));
        Assert.Equal("", Exclusion(item, 20, 2, invoiceBlock, release));
        Assert.Equal(Blocked, Exclusion(item, 8, 2, customerBlock, invoiceBlock, release));
    }

    [Fact]
    public void PreviewNeedsValidSettingsALaterDeadlineAnEligibleItemAndAnAddress()
    {
        var item = Item();
        DunningInput Input(DunningItem i, DateOnly date, DateOnly deadline, DunningSettings? settings = null) =>
            new(Company, "Muster GmbH", 1, settings ?? Settings, i, new(Guid.NewGuid(), i.InvoiceId, 2, date, deadline, "geprüft"), false);
        DunningRules.Preview(Input(item, new(2026, 3, 8), new(2026, 3, 22)), []);

        // The deadline must follow the document date, and the item must be eligible on that date.
        Fails(() => DunningRules.Preview(Input(item, new(2026, 3, 8), new(2026, 3, 8)), []));
        Fails(() => DunningRules.Preview(Input(item, new(2026, 3, 7), new(2026, 3, 22)), []));
        var noStreet = new BusinessPartner(Customer.PartnerId, Company, "K-1", PartnerRole.Customer, new PartnerProfile("Meier GmbH", city: "München")).Snapshot();
        Fails(() => DunningRules.Preview(Input(item with { Recipient = noStreet }, new(2026, 3, 8), new(2026, 3, 22)), []));
        // The settings need all three stages once each and a payment instruction; the unfilled defaults are not enough.
        Fails(() => DunningRules.Preview(Input(item, new(2026, 3, 8), new(2026, 3, 22), Settings with { Templates = [Settings.Templates[0], Settings.Templates[0], Settings.Templates[2]] }), []));
        Fails(() => DunningRules.Preview(Input(item, new(2026, 3, 8), new(2026, 3, 22), DunningRules.Defaults("Muster GmbH")), []));
    }
}
