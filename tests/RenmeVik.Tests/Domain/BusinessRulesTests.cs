/*
 * Exercises the sales-document checks, the payment-term helpers and monthly recurrence. The first
 * fact builds one valid two-line invoice, reads its rounded totals, then derives single-field
 * variants with `with` and expects ValidateDocument to throw on each. The second fact computes a
 * due date, renders the payment text and steps recurrence dates across month ends and leap years.
 * All fixtures come from the Line and Invoice helpers, which share one revenue, tax and customer
 * id.
 */
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class BusinessRulesTests
{
    private static readonly Guid Revenue = Guid.NewGuid(), OutputVat = Guid.NewGuid(), Customer = Guid.NewGuid();
    /// <summary>
    /// The rate is in hundredths of a percent, so 1900 is 19 % and 700 is 7 %. A zero rate only
    /// switches the tax label.
    /// </summary>
    private static SalesLine Line(decimal quantity, decimal price, int rate, TaxCategory category = TaxCategory.OutputVat, Guid? taxAccount = null) =>
        new("Leistung", quantity, "Std", price, rate, category, rate == 0 ? "steuerfrei" : "Regelsteuersatz", Revenue, taxAccount ?? OutputVat);
    /// <summary>
    /// Builds an unnumbered draft with three March 2026 dates. Later variants move the due date or
    /// service end back to February.
    /// </summary>
    private static SalesDocument Invoice(params SalesLine[] lines) => new(Guid.NewGuid(), SalesKind.Invoice, DocumentState.Draft, "", Customer, 1,
        new(2026, 3, 1), new(2026, 3, 15), new(2026, 3, 1), "Beratung März", "Muster GmbH, Hauptstr. 1, 10115 Berlin, StNr 12/345/67890", "", "", lines);

    [Fact]
    public void DocumentTotalsRoundPerLineAndInvalidDocumentsAreRejected()
    {
        // 3 × 33.335 = 100.005 → 100.01 net, 19 % → 19.00; 10.00 at 7 % → 0.70.
        var valid = Invoice(Line(3m, 33.335m, 1900), Line(1m, 10m, 700));
        BusinessRules.ValidateDocument(valid);
        // Tax 19.00 + 0.70 = 19.70, and gross 110.01 + 19.70 = 129.71.
        Assert.Equal((110.01m, 19.70m, 129.71m), (valid.Net, valid.Tax, valid.Gross));

        // Fails expects the wrapped call to throw, so each case passes only on rejection.
        void Rejects(SalesDocument document) => Fails(() => BusinessRules.ValidateDocument(document));
        // Line tax rules: an invoice charges output VAT, exempt lines carry no rate, tax needs a tax account.
        Rejects(Invoice(Line(1m, 100m, 1900, TaxCategory.InputVat)));
        Rejects(Invoice(Line(1m, 100m, 1900, TaxCategory.Exempt)));
        // The same valid line with only its tax account cleared, so the missing account alone
        // causes the failure.
        Rejects(Invoice(Line(1m, 100m, 1900) with { TaxAccountId = null }));
        // On an invoice the original amounts are refused even as a complete pair.
        Rejects(Invoice(Line(1m, 100m, 1900) with { OriginalNet = 100m, OriginalTax = 19m }));
        // Seven decimal places are refused, while the three decimals of 33.335 above pass.
        Rejects(Invoice(Line(1m, 10.0000001m, 1900)));
        // Incoming documents may keep the supplier's original amounts, but only as a pair.
        BusinessRules.ValidateDocument(Invoice(Line(1m, 100m, 1900, TaxCategory.InputVat) with { OriginalNet = 100m, OriginalTax = 19.01m }) with { Kind = SalesKind.Incoming });
        // Only OriginalNet is set, so the pair is incomplete.
        Rejects(Invoice(Line(1m, 100m, 1900, TaxCategory.InputVat) with { OriginalNet = 100m }) with { Kind = SalesKind.Incoming });
        // Document rules: due date, issued number, service period, alternate recipient, advances, payment terms.
        Rejects(valid with { DueDate = new(2026, 2, 28) });
        // Issuing without a number fails. The next line passes with the same document once a
        // number is set.
        Rejects(valid with { State = DocumentState.Issued });
        BusinessRules.ValidateDocument(valid with { State = DocumentState.Issued, Number = "RE-2026-000001" });
        Rejects(valid with { ServiceUntil = new(2026, 2, 28) });
        Rejects(valid with { AlternateRecipient = "Lager Süd" });
        // The alternate recipient is refused on an invoice but accepted on an offer, so this rule
        // depends on Kind.
        BusinessRules.ValidateDocument(valid with { Kind = SalesKind.Offer, AlternateRecipient = "Lager Süd" });
        var advance = Guid.NewGuid();
        // The same advance id is listed twice on purpose.
        Rejects(valid with { Kind = SalesKind.FinalInvoice, Advances = [advance, advance] });
        Rejects(valid with { Terms = new(Customer, 14, "Zahlbar bis {faelligkeit}") });
        // An invoice with no lines is rejected.
        Rejects(Invoice());
    }

    [Fact]
    public void PaymentTermsGiveDueDateAndPaymentTextAndRecurrenceClampsTheDay()
    {
        var terms = new PaymentTerms(Customer, 14, PaymentTermRules.DefaultTemplate);
        var due = PaymentTermRules.DueOn(new(2026, 1, 31), terms);
        // 31 January + 14 days = 14 February. Due dates are not clamped to a month end.
        Assert.Equal(new DateOnly(2026, 2, 14), due);
        // The amount is formatted with a dot for thousands and a comma for decimals, and the empty
        // number becomes a bracketed placeholder.
        Assert.Equal("Bitte zahlen Sie 1.234,50 EUR bis zum 14.02.2026 unter Angabe der Rechnungsnummer [Nummer bei Ausstellung].",
            PaymentTermRules.Render(terms, "", 1234.5m, due, "DE02120300000000202051", "Meier GmbH", "Muster GmbH"));
        // A doubled-brace placeholder already makes DueOn fail, not only rendering.
        Fails(() => PaymentTermRules.DueOn(new(2026, 1, 31), terms with { Template = "{{betrag}}" }));
        Fails(() => PaymentTermRules.DueOn(new(2026, 1, 31), terms with { DueDays = 3651 }));
        // Adding 14 days would pass DateOnly.MaxValue, and that overflow surfaces as a failure.
        Fails(() => PaymentTermRules.DueOn(DateOnly.MaxValue.AddDays(-13), terms));

        // Monthly recurrence keeps the day where the month has it, else takes the month's last day.
        Assert.Equal(new DateOnly(2026, 2, 28), BusinessRules.Next(new(2026, 1, 31), 1));
        // In leap year 2024 the clamp lands on the 29th.
        Assert.Equal(new DateOnly(2024, 2, 29), BusinessRules.Next(new(2024, 1, 31), 1));
        // Three months from 30 November cross the year end and clamp to 28 February 2027.
        Assert.Equal(new DateOnly(2027, 2, 28), BusinessRules.Next(new(2026, 11, 30), 3));
        // The third argument restores the anchor day: from a clamped 28 February, day 31 gives 31
        // March.
        Assert.Equal(new DateOnly(2026, 3, 31), BusinessRules.Next(new(2026, 2, 28), 1, 31));
        // An interval of zero months is rejected.
        Fails(() => BusinessRules.Next(new(2026, 1, 31), 0));
    }
}
