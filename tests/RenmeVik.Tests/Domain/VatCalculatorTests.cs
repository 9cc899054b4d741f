using RenmeVik.Application.Vat;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Vat;
using static RenmeVik.Tests.Check;

namespace RenmeVik.Tests.Domain;

public class VatCalculatorTests
{
    private static readonly Guid Company = Guid.NewGuid();

    // A sale books the gross on a customer account and base and tax as credits; a purchase the reverse.
    private static VatJournal Sale(DateOnly date, decimal net, decimal tax) => new(Guid.NewGuid(), Company, date, "AR-" + date.DayNumber, "Verkauf", null, false,
        [new(0, Guid.NewGuid(), "10000", "Kunde", net + tax, 0m), new(1, Guid.NewGuid(), "8400", "Erlöse", 0m, net), new(2, Guid.NewGuid(), "1776", "USt", 0m, tax)], []);
    private static VatJournal Purchase(DateOnly date, decimal net, decimal tax) => new(Guid.NewGuid(), Company, date, "ER-" + date.DayNumber, "Einkauf", null, false,
        [new(0, Guid.NewGuid(), "4930", "Bürobedarf", net, 0m), new(1, Guid.NewGuid(), "1576", "Vorsteuer", tax, 0m), new(2, Guid.NewGuid(), "70000", "Lieferant", 0m, net + tax)], []);
    private static VatJournal Payment(DateOnly date, decimal amount) => new(Guid.NewGuid(), Company, date, "BK-" + date.DayNumber, "Zahlung", null, false,
        [new(0, Guid.NewGuid(), "1200", "Bank", amount, 0m), new(1, Guid.NewGuid(), "10000", "Kunde", 0m, amount)], []);
    private static VatAssignment Row(int position, string code, DateOnly date, decimal amount, Guid? payment = null) => new(position, code, date, amount, payment, "Beleg geprüft");
    private static VatReview Review(VatJournal journal, params VatAssignment[] rows) => new(Guid.NewGuid(), journal.Id, 1, 1, rows.Length == 0, "geprüft", rows);
    private static VatPolicy Policy(TaxationMethod method, DateOnly until) => new(1, true, "freigegeben", [new(new(2026, 1, 1), until, method, "Bescheid")]);
    private static VatInput Input(VatPolicy policy, VatFrequency frequency, VatJournal[] journals, VatReview[] reviews, VatPaymentProof[]? payments = null) =>
        new(Company, "Muster GmbH", new(Guid.NewGuid(), 1, 2026, frequency, 1, "Einstellung geprüft"), policy, journals, reviews, payments ?? []);

    [Fact]
    public void MonthlyReturnTaxesWholeEuroBasesAndWarnsAboutBookedTaxDifference()
    {
        var sale = Sale(new(2026, 3, 10), 1234.99m, 234.65m);
        var purchase = Purchase(new(2026, 3, 15), 200m, 38m);
        var april = Sale(new(2026, 4, 2), 100m, 7m);
        var privateTransfer = Payment(new(2026, 3, 20), 50m);
        var input = Input(Policy(TaxationMethod.Agreed, new(2026, 12, 31)), VatFrequency.Monthly, [sale, purchase, april, privateTransfer],
        [
            Review(sale, Row(1, "81", sale.BookingDate, 1234.99m), Row(2, "T81", sale.BookingDate, 234.65m)),
            Review(purchase, Row(1, "66", purchase.BookingDate, 38m)),
            Review(april, Row(1, "86", april.BookingDate, 100m), Row(2, "T86", april.BookingDate, 7m)),
            Review(privateTransfer)
        ]);

        // Kz81 declares 1234 whole euros: 1234 × 19 % = 234.46, booked 234.65, so 0.19 is flagged.
        var march = VatCalculator.Calculate(input, 3, false);
        Assert.Equal((new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31)), (march.From, march.Until));
        Assert.Equal(new VatValue("81", "Umsätze 19 %", 1234.99m, 1234m, 234.46m, 234.65m, 0.19m), march.Values.Single(x => x.Code == "81"));
        Assert.Equal((234.46m, 38m, 196.46m), (march.OutputTax, march.InputTax, march.Payable));
        Assert.Equal(3, march.Evidence.Count);
        Assert.StartsWith("Kz81:", Assert.Single(march.Warnings));

        // The April sale belongs only to April; there booked and computed tax agree.
        var aprilResult = VatCalculator.Calculate(input, 4, false);
        Assert.Equal((7m, 0m, 7m), (aprilResult.OutputTax, aprilResult.InputTax, aprilResult.Payable));
        Assert.Empty(aprilResult.Warnings);

        // A quarter covers three months: Q1 holds the March figures.
        var quarter = VatCalculator.Calculate(input with { Settings = input.Settings with { Frequency = VatFrequency.Quarterly } }, 1, true);
        Assert.Equal((new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31), 196.46m, true), (quarter.From, quarter.Until, quarter.Payable, quarter.IsAmendment));
    }

    [Fact]
    public void RejectsIncompleteReviewsAndInconsistentAssignments()
    {
        var sale = Sale(new(2026, 3, 10), 100m, 19m);
        var policy = Policy(TaxationMethod.Agreed, new(2026, 12, 31));
        VatInput With(params VatAssignment[] rows) => Input(policy, VatFrequency.Monthly, [sale], [Review(sale, rows)]);
        var date = sale.BookingDate;
        decimal March(VatInput input) => VatCalculator.Calculate(input, 3, false).Payable;
        Assert.Equal(19m, March(With(Row(1, "81", date, 100m), Row(2, "T81", date, 19m))));

        // Every journal needs a review.
        Fails(() => March(Input(policy, VatFrequency.Monthly, [sale], [])));
        // The Soll/Ist setting must cover every day of the period without gaps.
        Fails(() => March(With(Row(1, "81", date, 100m)) with { Policy = Policy(TaxationMethod.Agreed, new(2026, 3, 30)) }));
        // The assignment must follow the source line's direction and not exceed it.
        Fails(() => March(With(Row(1, "81", date, -100m))));
        Fails(() => March(With(Row(1, "81", date, 120m))));
        // Two base assignments together may not overbook one line of 100.
        Fails(() => March(With(Row(1, "81", date, 60m), Row(1, "86", date, 60m))));
        // A §13b base without its tax figure, and the special prepayment outside December, are rejected.
        var purchase = Purchase(new(2026, 3, 12), 100m, 19m);
        VatInput Bought(params VatAssignment[] rows) => Input(policy, VatFrequency.Monthly, [purchase], [Review(purchase, rows)]);
        Assert.Contains("Kz47", Fails(() => March(Bought(Row(0, "46", purchase.BookingDate, 100m)))).Message);
        Assert.Contains("Kz39", Fails(() => March(Bought(Row(1, "39", purchase.BookingDate, 19m)))).Message);
    }

    [Fact]
    public void CashBasisTaxesPriorYearInvoiceInThePaymentPeriodWithLinkedPaymentOnly()
    {
        var invoice = Sale(new(2026, 12, 20), 100m, 19m);
        var payment = Payment(new(2027, 1, 10), 119m);
        var paid = payment.BookingDate;
        var policy = Policy(TaxationMethod.Received, new(2027, 12, 31));
        VatReview Review2027(VatJournal journal, int version, params VatAssignment[] rows) => Review(journal, rows) with { Version = version, TaxYear = 2027 };
        VatResult January(VatPaymentProof[] proofs, params VatReview[] reviews) => VatCalculator.Calculate(new VatWorkspace(Company, "Muster GmbH", [invoice, payment], policy,
            [new(Guid.NewGuid(), 1, 2027, VatFrequency.Monthly, 1, "Einstellung 2027")], reviews, proofs, [], "fp").Input(2027), 1, false);
        var proof = new VatPaymentProof(Guid.NewGuid(), invoice.Id, payment.Id, 119m);
        var paymentReview = Review2027(payment, 1);

        // The 2027 payment makes the 2026 invoice relevant for 2027, so it must be reviewed for 2027.
        Fails(() => January([proof], paymentReview));

        // Only the latest review version counts: version 2 taxes the invoice when it was paid.
        var first = Review2027(invoice, 1, Row(1, "81", paid, 50m, payment.Id));
        var latest = Review2027(invoice, 2, Row(1, "81", paid, 100m, payment.Id), Row(2, "T81", paid, 19m));
        var january = January([proof], paymentReview, first, latest);
        Assert.Equal((19m, 19m), (january.OutputTax, january.Payable));
        Assert.Empty(january.Warnings);

        // Under cash basis an output base needs the payment journal and an open-item link covering it.
        Fails(() => January([proof], paymentReview, Review2027(invoice, 1, Row(1, "81", paid, 100m))));
        Fails(() => January([], paymentReview, latest));
        Fails(() => January([proof with { Amount = 50m }], paymentReview, latest));
        // The payment proof must be booked on the tax date.
        Fails(() => January([proof], paymentReview, Review2027(invoice, 1, Row(1, "81", paid.AddDays(1), 100m, payment.Id), Row(2, "T81", paid, 19m))));
    }
}
