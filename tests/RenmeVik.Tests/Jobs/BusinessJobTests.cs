/*
 * Runs the program's business jobs end to end against a fresh ledger database for each test,
 * created through the LedgerFolder base. Each test builds a company with CompanyAsync, then drives
 * the same services, SQLite stores and file classes in the order a user would. Results are checked
 * through the journal, the stores' catalogs or the exported files. After every write the business
 * catalog is loaded again and passed to the next call, so each step sees the state the previous
 * one left. Files are written to paths from PathOf and read back, either directly or as zip
 * packages.
 */
using System.IO.Compression;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Dunning;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Dunning;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.Documents;
using RenmeVik.Infrastructure.Dunning;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Partners;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Tests.Infrastructure;

namespace RenmeVik.Tests.Jobs;

/// <summary>
/// The business jobs a user starts from the Avalonia program (sales documents, dunning, archive, office copies, cash),
/// each through the services, stores and file classes the view builds, against a real ledger file.
/// </summary>
public class BusinessJobTests : LedgerFolder
{
    /// <summary>
    /// Bounds of the one fiscal year. They are reused for the year, the tax policy period, the tax
    /// key and its account assignment, and the profile's start date, so every booking date in these
    /// tests falls inside them.
    /// </summary>
    private static readonly DateOnly YearStart = new(2026, 1, 1), YearEnd = new(2026, 12, 31);

    /// <summary>
    /// A company with the year 2026 in monthly periods, a small chart, an approved tax setup (19 % on 8400, Soll) and a customer with a full
    /// address and personal account 10000.
    /// </summary>
    private static async Task<(Guid Company, Guid Customer, Dictionary<string, Guid> Accounts)> CompanyAsync(LocalLedgerDatabase database)
    {
        // The workspace service gets the database alone, while the partner, configuration and
        // business stores also get an actor.
        var workspace = new WorkspaceService(new SqliteWorkspaceStore(database));
        var company = (await workspace.CreateCompanyAsync("Muster GmbH")).Id;
        await workspace.AddFiscalYearAsync(company, YearStart, YearEnd);
        // Assert.Single both checks that exactly one year exists and takes it, so the periods
        // below attach to that year.
        var year = Assert.Single((await workspace.LoadAsync(company)).Years);
        // DaysInMonth gives each month's last day, for example 28 for February 2026. The twelve
        // periods therefore run from 1 January to 31 December without a gap.
        for (var month = 1; month <= 12; month++)
            await workspace.AddPeriodAsync(year, new(2026, month, 1), new(2026, month, DateTime.DaysInMonth(2026, month)));
        foreach (var (number, name, type) in new[] { ("1000", "Kasse", AccountType.Asset), ("1200", "Bank", AccountType.Asset),
            ("1776", "Umsatzsteuer 19 %", AccountType.Liability), ("8400", "Erlöse 19 %", AccountType.Revenue) })
            await workspace.AddAccountAsync(company, number, name, type);
        // The map is read back after the accounts are added, so it holds the ids the store
        // assigned, keyed by account number.
        var accounts = (await workspace.LoadAsync(company)).Accounts.ToDictionary(x => x.Number, x => x.Id);
        var partners = new PartnerService(new SqlitePartnerStore(database, Actor));
        var customer = await partners.CreateAsync(company, "K-1", PartnerRole.Customer, new PartnerProfile("Kunde AG", "", "Marktweg 5", "20095", "Hamburg", "DE"));
        // The customer's personal account gets number 10000. OpenInvoiceAsync later reads it as
        // the debtor, and the first test's journal shows it on the debit line.
        await partners.CreateAccountAsync(company, customer, 1, "10000", "Kunde AG");
        // The tax key's rate is written as 1900 for the 19 % of the summary. With it, the draft's
        // 100.00 net becomes 119.00 gross in the first test.
        await new ConfigurationService(new SqliteConfigurationStore(database, Actor), new LocalConfigurationFiles()).SaveTaxAsync(company, 0, new TaxConfiguration(true, "Vom Steuerberater geprüft",
            [new TaxPolicyPeriod(YearStart, YearEnd, TaxationMethod.Agreed, "Sollversteuerung laut Bescheid")],
            [new TaxKey("U19", "Umsatzsteuer 19 %", TaxCategory.OutputVat, 1900, accounts["1776"], YearStart, YearEnd, "§ 12 Abs. 1 UStG")],
            [new TaxAccountAssignment(accounts["8400"], "U19", YearStart, YearEnd)]));
        return (company, customer, accounts);
    }

    /// <summary>
    /// One profile is valid from YearStart, so ProfileOn finds it for every date in 2026. The
    /// finance test copies it with a different VAT status.
    /// </summary>
    private static CompanyProfile Profile() => new(1, YearStart, "Muster GmbH", "Hauptstraße 1", "10115", "Berlin", "DE",
        CompanyLegalForm.GmbH, "Berlin", "AG Charlottenburg", "HRB 12345", "Erika Muster", "1234567890123", "DE123456789", "info@muster.example",
        "DE89370400440532013000", "Muster GmbH", "Zahlbar innerhalb von 14 Tagen.", CompanyVatStatus.Regular, ProfitMethod.Balance, "Handelsregisterauszug");

    /// <summary>A posted sale to the customer, registered as an outgoing invoice over 119.00 EUR due on 24.01.2026, as the invoice list does it.</summary>
    private static async Task<Guid> OpenInvoiceAsync(LocalLedgerDatabase database, Guid company, Guid customer, Dictionary<string, Guid> accounts)
    {
        // The single personal account is the 10000 created in CompanyAsync.
        var debtor = Assert.Single((await new PartnerService(new SqlitePartnerStore(database, Actor)).LoadAsync(company)).PersonalAccounts).AccountId;
        // The entry balances: 119.00 debit on the customer equals 100.00 revenue plus 19.00 VAT
        // credit.
        var sale = await Bookings(database).PostAsync(new(company, new(2026, 1, 10), "RE-1", "Beratung", [new(debtor, 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        var invoices = new InvoiceService(new SqliteInvoiceStore(database, Actor));
        // The revision comes from a fresh load just before registering. The invoice points at the
        // posted sale through sale.Id. Its due date of 24 January is well before the 2 March
        // reference date of the dunning test, which makes it overdue there.
        return await invoices.RegisterAsync(company, (await invoices.LoadAsync(company)).Revision, new InvoiceDraft(customer, 2, InvoiceKind.Outgoing, InvoiceNature.Invoice,
            "RE-1", new(2026, 1, 10), new(2026, 1, 24), "Beratung Januar", "Geprüft", sale.Id, null, null, [new InvoiceLine("Beratung", 100m, 19m, TaxCategory.OutputVat, 1900, "19 % USt")]));
    }

    /// <summary>
    /// A draft invoice over 2 hours at 50.00 EUR as the document window builds it: the current sender, one line, and the
    /// review of the invoice assistant for a service on the document date.
    /// </summary>
    private static SalesDocument Draft(BusinessCatalog data, Dictionary<string, Guid> accounts, DateOnly date)
    {
        var partner = Assert.Single(data.Invoices.Partners.Partners);
        // The assurance takes the tax version from the loaded catalog and records the document
        // date as the service date.
        var assurance = new InvoiceAssurance(1, data.Tax.Version, InvoiceOutput.Pdf, true, false, null, date, $"Leistung am {date:dd.MM.yyyy} erbracht", null,
            true, false, true, "", TaxCompanyVersion: 1);
        // The draft has an empty number; issuing fills it from the number series. The due date is
        // the date plus 14, so 2 March gives 16 March. Sender and payment text come from
        // ProfileOn(date), so a profile must already be saved. The single line is 2 × 50.00 =
        // 100.00 net on revenue 8400 with VAT on 1776.
        return new SalesDocument(Guid.NewGuid(), SalesKind.Invoice, DocumentState.Draft, "", partner.Id, partner.Version, date, date.AddDays(14), date,
            "Beratung", data.ProfileOn(date).Sender, data.ProfileOn(date).Payment, "Inhalt geprüft",
            [new SalesLine("Beratung", 2m, "Stunde", 50m, 1900, TaxCategory.OutputVat, "USt 19 %", accounts["8400"], accounts["1776"])], null, [],
            Assurance: assurance, Title: "Rechnung");
    }

    /// <summary>
    /// Issues an invoice, checks its PDF, its registered invoice and its booking, cancels it, then
    /// checks the reversal. Last, a final invoice that nets an unissued advance is refused.
    /// </summary>
    [Fact]
    public async Task InvoiceIsDraftedIssuedWithPdfInvoiceAndBookingThenCancelled()
    {
        var session = await CreatePlainAsync();
        var (company, customer, accounts) = await CompanyAsync(session.Database);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, Actor));
        await business.SaveAsync(await business.LoadAsync(company), company, "company-profile", Profile());
        // Prefix "RE-", year 2026 and counter 7 produce the number RE-2026-000007 asserted below.
        await business.SaveAsync(await business.LoadAsync(company), Guid.NewGuid(), "series", new NumberSeries(SalesKind.Invoice, "RE-", 2026, 7));

        var data = await business.LoadAsync(company);
        var draft = Draft(data, accounts, new(2026, 3, 2));
        await business.SaveAsync(data, draft.Id, "document", draft);

        data = await business.LoadAsync(company);
        // The preflight runs on the single stored draft before issuing; the test only goes on if
        // it does not throw.
        InvoicePreflight.Require(data, Assert.Single(data.Documents));
        var issued = await business.IssueAsync(data, draft.Id, true);
        // Gross 119.00 is 2 × 50.00 net plus 19 % tax.
        Assert.Equal(("RE-2026-000007", DocumentState.Issued, 119m), (issued.Number, issued.State, issued.Gross));
        // The first four bytes of a PDF file are "%PDF", so this checks that real PDF content was
        // produced.
        Assert.Equal("%PDF"u8.ToArray(), issued.Pdf![..4]);

        data = await business.LoadAsync(company);
        var invoice = Assert.Single(data.Invoices.Invoices);
        // The issued sales document and the registered invoice share one id, number and gross.
        Assert.Equal((issued.InvoiceId, "RE-2026-000007", 119m), ((Guid?)invoice.Id, invoice.Number, invoice.Gross));
        await business.CancelAsync(data, draft.Id, new(2026, 3, 5), "Falscher Leistungszeitraum", true);

        data = await business.LoadAsync(company);
        Assert.Equal(DocumentState.Cancelled, Assert.Single(data.Documents).State);
        // The cancellation is stored as its own record under "cancellation" and carries a PDF as
        // well.
        Assert.Equal("%PDF"u8.ToArray(), Assert.Single(data.Latest<SqliteBusinessStore.BusinessCancellation>("cancellation")).Pdf![..4]);
        // The invoice was read before cancelling, but the freshly loaded events mark it voided
        // when projected to 31 March.
        Assert.True(InvoiceRules.Project(invoice, data.Invoices.Events, new(2026, 3, 31)).Voided);
        var journal = (await new WorkspaceService(new SqliteWorkspaceStore(session.Database)).LoadAsync(company)).Journal;
        // Two entries result, both 119.00. The ST- reversal comes first in the loaded journal, and
        // the original issue booking comes second.
        Assert.Equal([("ST-RE-2026-000007", 119m), ("RE-2026-000007", 119m)], journal.Select(x => (x.DocumentNumber, x.Total)));
        // The original booking debits the customer's 10000 with 119.00 and credits 8400 with
        // 100.00 and 1776 with 19.00.
        Assert.Equal([("10000", 119m, 0m), ("8400", 0m, 100m), ("1776", 0m, 19m)], journal[1].Lines.Select(x => (x.AccountNumber, x.Debit, x.Credit)));

        // A final invoice nets only an issued advance of the same customer, never a draft.
        var open = Draft(data, accounts, new(2026, 3, 6));
        await business.SaveAsync(data, open.Id, "document", open);
        data = await business.LoadAsync(company);
        // The final invoice is built from the reloaded catalog; only its kind and its advances
        // list are changed.
        var final = Draft(data, accounts, new(2026, 3, 6)) with { Kind = SalesKind.FinalInvoice, Advances = [open.Id] };
        await business.SaveAsync(data, final.Id, "document", final);
        var refused = await Assert.ThrowsAsync<RenmeVik.Domain.DomainValidationException>(async () => await business.IssueAsync(await business.LoadAsync(company), final.Id, true));
        Assert.Equal("Ausgestellten Abschlag desselben Kunden auswählen.", refused.Message);
    }

    /// <summary>
    /// An overdue invoice becomes a stage-2 dunning letter, which is saved and exported in three
    /// formats. The stored letter then counts all three exports.
    /// </summary>
    [Fact]
    public async Task OverdueInvoiceGetsADunningLetterExportedAsPdfHtmlAndWord()
    {
        var session = await CreatePlainAsync();
        var (company, customer, accounts) = await CompanyAsync(session.Database);
        var invoice = await OpenInvoiceAsync(session.Database, company, customer, accounts);
        var dunning = new DunningService(new SqliteDunningStore(session.Database, Actor), new LocalDunningFiles(), new OfficeDocumentFiles());
        // 2 March is 37 days after the invoice's 24 January due date.
        var asOf = new DateOnly(2026, 3, 2);

        // The settings window fills the sender from the company profile and keeps the three default stages.
        var loaded = await dunning.LoadAsync(company, asOf);
        var profile = Profile();
        // The defaults are built from the loaded company name; only the sender fields, the note
        // and the VAT id are replaced.
        await dunning.SaveSettingsAsync(company, loaded.Revision, DunningRules.Defaults(loaded.CompanyName) with
            { Sender = profile.LegalName, Address = profile.Address, Contact = profile.Contact, PaymentInstructions = profile.Payment, Note = "Vorlagen geprüft", VatId = profile.VatId });
        loaded = await dunning.LoadAsync(company, asOf);
        // Candidates are asked for stage 2, the stage the request below uses. The open 119.00 with
        // an empty exclusion means the invoice is eligible.
        var candidate = Assert.Single(DunningService.Candidates(loaded, asOf, 2));
        Assert.Equal((invoice, 119m, ""), (candidate.Item.InvoiceId, candidate.Item.Remaining, candidate.Exclusion));

        // The new payment deadline is the reference date plus 14 days, so 16 March.
        var preview = await dunning.PreviewAsync(company, new DunningRequest(Guid.NewGuid(), invoice, 2, asOf, asOf.AddDays(14), "Zweite Stufe nach Rücksprache"));
        Assert.Contains("RE-1", preview.Text);
        var letter = await dunning.SaveAsync(company, preview, reviewed: true, false);
        // The view's export formats: PDF, HTML, and Word from the dunning template library.
        await dunning.ExportPdfAsync(company, letter, PathOf("Mahnung.pdf"));
        await dunning.ExportAsync(company, letter, PathOf("Mahnung.html"));
        var templates = new LocalDocumentTemplates(PathOf("MelteVio"), Path.Combine(AppContext.BaseDirectory, "DocumentTemplates"), DocumentTemplatePurpose.Dunning);
        // The template library looks in the user's folder first and in the bundled
        // DocumentTemplates beside the program second. Selected(".dotx") picks the Word template
        // whose content fills the .docx.
        await dunning.ExportOfficeAsync(company, letter, PathOf("Mahnung.docx"), templates.Read(templates.Selected(".dotx").Id));

        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(PathOf("Mahnung.pdf"))[..4]);
        Assert.Contains("Mahnung", File.ReadAllText(PathOf("Mahnung.html")));
        // A .docx is a zip package; its main text sits in word/document.xml, where the invoice
        // number must appear.
        using (var word = ZipFile.OpenRead(PathOf("Mahnung.docx")))
        using (var reader = new StreamReader(word.GetEntry("word/document.xml")!.Open()))
            Assert.Contains("RE-1", reader.ReadToEnd());
        var document = Assert.Single((await dunning.LoadAsync(company, asOf)).Documents);
        // Exports counts 3, one each for PDF, HTML and Word. Remaining stays 119.00 because
        // nothing was paid.
        Assert.Equal((letter, "RE-1", 2, 119m, false, 3), (document.Id, document.InvoiceNumber, document.Stage, document.Remaining, document.Voided, document.Exports));
    }

    /// <summary>
    /// A receipt is archived, and its corrected revision is linked to the original, assigned to a
    /// cash booking and exported byte for byte.
    /// </summary>
    [Fact]
    public async Task OriginalIsArchivedRevisedAssignedToABookingAndExported()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        var entry = await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 3), "KB-1", "Barverkauf", [new(accounts["1000"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        // A minimal PDF written to disk as the original receipt.
        File.WriteAllBytes(PathOf("Beleg.pdf"), "%PDF-1.4\n1 0 obj << >> endobj\ntrailer << >>\n%%EOF\n"u8.ToArray());
        // The bytes are written as the corrected file and later compared with the exported copy.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        File.WriteAllBytes(PathOf("Beleg-korrigiert.png"), png);
        var documents = new DocumentService(new SqliteDocumentStore(session.Database, "SelbenixDesk Avalonia"), new LocalDocumentFiles());

        var original = await documents.ImportAsync(company, PathOf("Beleg.pdf"));
        // The same content again only selects the archived original.
        Assert.Equal(new DocumentImportResult(original.DocumentId, true), await documents.ImportAsync(company, PathOf("Beleg.pdf")));
        // The third argument links the new file to the original, which shows up below as
        // PreviousDocumentId.
        var revision = await documents.ImportAsync(company, PathOf("Beleg-korrigiert.png"), original.DocumentId);
        await documents.SetAssignmentAsync(company, revision.DocumentId, entry.Id, true);
        await documents.ExportAsync(company, revision.DocumentId, PathOf("Export.png"));

        var catalog = await documents.LoadAsync(company);
        // Ordering by CreatedAt puts the original first. Media types are asserted per file, and
        // only the revision points back to a predecessor.
        Assert.Equal([("Beleg.pdf", "application/pdf", (Guid?)null), ("Beleg-korrigiert.png", "image/png", original.DocumentId)],
            catalog.Documents.OrderBy(x => x.CreatedAt).Select(x => (x.FileName, x.MediaType, x.PreviousDocumentId)));
        Assert.Contains(catalog.Events, x => (x.DocumentId, x.JournalEntryId, x.EventType) == (revision.DocumentId, entry.Id, "Assigned"));
        Assert.Equal(png, File.ReadAllBytes(PathOf("Export.png")));
    }

    /// <summary>
    /// Fills the bundled Word and OpenDocument invoice templates from the profile valid on the
    /// invoice date and from the stored sender VAT id.
    /// </summary>
    [Fact]
    public async Task InvoiceIsWrittenAsWordAndOpenDocumentCopyFromTheBundledTemplates()
    {
        var session = await CreatePlainAsync();
        var (company, customer, accounts) = await CompanyAsync(session.Database);
        var invoice = await OpenInvoiceAsync(session.Database, company, customer, accounts);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, Actor));
        await business.SaveAsync(await business.LoadAsync(company), company, "company-profile", Profile());
        var identities = new InvoiceSenderIdentityService(new SqliteInvoiceSenderIdentityStore(session.Database, Actor));
        // The VAT id is saved with 0 passed as the version, and the read that follows reports
        // version 1.
        await identities.SaveAsync(company, 0, "DE987654321");

        // The office window fills its fields from the profile valid on the invoice date and the stored sender VAT id.
        var profile = (await business.LoadAsync(company)).ProfileOn(new(2026, 1, 10));
        var identity = await identities.ReadAsync(company);
        Assert.Equal((1, "DE987654321"), (identity.Version, identity.VatId));
        var service = new InvoiceDocumentService(new InvoiceService(new SqliteInvoiceStore(session.Database, Actor)), new OfficeDocumentFiles());
        // The sender VAT id comes from the identity store, not from the profile's own VAT id. That
        // is why the content check below expects DE987654321.
        var preview = await service.PreviewAsync(company, invoice, new(profile.LegalName, profile.Address, profile.Contact, profile.Payment, profile.LegalDetails, identity.VatId));
        Assert.Contains("Rechnung RE-1", preview.Text);
        // The library as the window opens it: own templates in the user's folder, the bundled ones beside the program.
        var templates = new LocalDocumentTemplates(PathOf("MelteVio"), Path.Combine(AppContext.BaseDirectory, "DocumentTemplates"), DocumentTemplatePurpose.Invoice);

        // Each pass writes one format: .docx from a .dotx template, checked in word/document.xml,
        // and .odt from an .ott template, checked in content.xml.
        foreach (var (extension, template, part) in new[] { (".docx", ".dotx", "word/document.xml"), (".odt", ".ott", "content.xml") })
        {
            await service.ExportAsync(preview, PathOf("Rechnung-RE-1" + extension), templates.Read(templates.Selected(template).Id));
            using var file = ZipFile.OpenRead(PathOf("Rechnung-RE-1" + extension));
            using var reader = new StreamReader(file.GetEntry(part)!.Open());
            var content = reader.ReadToEnd();
            // The content must hold the number, the customer's street from the partner profile,
            // the sender VAT id and the gross in German formatting (119,00 EUR).
            Assert.All(["Rechnung RE-1", "Marktweg 5", "USt-IdNr.: DE987654321", "119,00 EUR"], text => Assert.Contains(text, content));
            // No "{{" remaining means every template placeholder was replaced.
            Assert.DoesNotContain("{{", content);
        }
    }

    /// <summary>
    /// Closes a cash day whose counted coins and notes match the booked balance. Afterwards a
    /// booking on that day is refused, while the next day still posts.
    /// </summary>
    [Fact]
    public async Task CashDayIsCountedClosedAndLocksEarlierCashBookings()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, "SelbenixDesk Avalonia"));
        // Accounts 1000 and 1200 go in the first list of the finance settings; only 1000 goes in
        // the second.
        await business.SaveAsync(await business.LoadAsync(company), company, "finance", new FinanceSettings([accounts["1000"], accounts["1200"]], [accounts["1000"]]));
        JournalLine[] sale = [new(accounts["1000"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)];
        await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 3), "KB-1", "Barverkauf", sale));

        // The cash book window works out the day-end balance, then the counted cash is closed against it.
        var data = await business.LoadAsync(company);
        var day = new DateOnly(2026, 2, 3);
        // The snapshot gives the expected balance of 1000 at the end of 3 February, the store
        // revision and a hash. All three are passed back into the close.
        var (expected, revision, hash) = SqliteBusinessStore.CashSnapshot(data, accounts["1000"], day);
        // The one sale debited 119.00 to cash, and the revision is 1.
        Assert.Equal((119m, 1L), (expected, revision));
        // The counted denominations add up to 2 × 50 + 10 + 5 + 2 × 2 = 119.00. That equals the
        // expected amount, so the stored difference is 0.
        await business.CloseCashAsync(data, new CashClose(Guid.NewGuid(), accounts["1000"], day, 119m, expected, "", [new(50m, 2), new(10m, 1), new(5m, 1), new(2m, 2)],
            revision, hash, "", DateTimeOffset.UtcNow));

        var close = Assert.Single((await business.LoadAsync(company)).Latest<CashClose>("cash-close"));
        // The close records the actor string that the store was created with.
        Assert.Equal((day, 119m, 0m, "SelbenixDesk Avalonia"), (close.Date, close.Counted, close.Difference, close.Actor));
        // The file's lock refuses a cash booking on or before the closed day; a later day still books.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Bookings(session.Database).PostAsync(new(company, day, "KB-2", "Nachgereicht", sale)));
        await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 4), "KB-3", "Barverkauf", sale));
    }

    /// <summary>
    /// Books January and February, checks the monthly finance figures, then previews and completes
    /// the January closing. Only January's period ends up closed.
    /// </summary>
    [Fact]
    public async Task FinanceOverviewShowsEachMonthAndTheMonthIsCheckedAgainstItsClosingBalancesAndClosed()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, "SelbenixDesk Avalonia"));
        var workspace = new WorkspaceService(new SqliteWorkspaceStore(session.Database));
        await workspace.AddAccountAsync(company, "4930", "Bürobedarf", AccountType.Expense);
        var office = (await workspace.LoadAsync(company)).Accounts.Single(x => x.Number == "4930").Id;
        // A small business keeps no VAT return to review before closing.
        await business.SaveAsync(await business.LoadAsync(company), company, "company-profile", Profile() with { VatStatus = CompanyVatStatus.SmallBusiness });
        await business.SaveAsync(await business.LoadAsync(company), company, "finance", new FinanceSettings([accounts["1200"], accounts["1000"]], [accounts["1000"]]));
        await Bookings(session.Database).PostAsync(new(company, new(2026, 1, 12), "BA-1", "Einlage Verkauf", [new(accounts["1200"], 100m, 0m), new(accounts["8400"], 0m, 100m)]));
        // February moves money into the cash box and pays for paper from it.
        await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 3), "BA-2", "Bargeld", [new(accounts["1000"], 50m, 0m), new(accounts["1200"], 0m, 50m)]));
        await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 4), "KB-1", "Papier", [new(office, 20m, 0m), new(accounts["1000"], 0m, 20m)]));

        // The finance overview: receipts, payments, revenue and expense of each month.
        var months = BusinessReports.Finance(await business.LoadAsync(company), 2026, new(2026, 12, 31)).Months;
        // January has 100.00 received and 100.00 revenue. In February the 50.00 transfer nets out
        // between the two listed accounts, and only the 20.00 paper leaves cash, as a payment and
        // as an expense.
        Assert.Equal([new FinanceMonth(1, 100m, 0m, 100m, 0m), new FinanceMonth(2, 0m, 20m, 0m, 20m)], months.Take(2));

        // January closes against the balances of 31 January; the later bookings and cash days play no part.
        var request = new ClosingRequest(new(2026, 1, 1), new(2026, 1, 31), false, [new(accounts["1200"], 100m, "Kontoauszug 1/2026"), new(accounts["1000"], 0m, "Kassenzählung")],
            true, true, false, false, true, "Monatsabschluss Januar");
        var report = await business.PreviewClosingAsync(company, request);
        // On failure the assertion message lists the preview's findings, one per line.
        Assert.True(report.CanClose, string.Join("\n", report.Findings.Select(x => x.Message)));
        Assert.Equal([100m, 0m], report.Balances.Select(x => x.Balance));
        // Completing the closing takes the preview's fingerprint, so it is tied to the report that
        // was shown.
        var receipt = await business.CompleteClosingAsync(await business.LoadAsync(company), request, report.Fingerprint);

        Assert.Equal(receipt.Id, Assert.Single((await business.LoadAsync(company)).Latest<ClosingReceipt>("closing")).Id);
        // Only the January period is closed; February stays open.
        Assert.Equal([true, false], (await workspace.LoadAsync(company)).Periods.Take(2).Select(x => x.IsClosed));
    }

    /// <summary>
    /// Builds the audit package in the business store, writes it as a zip and checks the journal
    /// table, the archived original, the checksum list and the index.
    /// </summary>
    [Fact]
    public async Task AuditPackageIsWrittenWithTablesOriginalsAndChecksums()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        await Bookings(session.Database).PostAsync(new(company, new(2026, 2, 3), "KB-1", "Barverkauf", [new(accounts["1000"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        File.WriteAllBytes(PathOf("Beleg.pdf"), "%PDF-1.4\n%%EOF\n"u8.ToArray());
        var original = await new DocumentService(new SqliteDocumentStore(session.Database, "SelbenixDesk Avalonia"), new LocalDocumentFiles()).ImportAsync(company, PathOf("Beleg.pdf"));

        // As the reports view does it: the package is built by the business store and written as a new file.
        var business = new BusinessService(new SqliteBusinessStore(session.Database, "SelbenixDesk Avalonia"));
        // AuditPackageAsync returns the package content, and the document file class writes it to
        // a new file.
        await new LocalDocumentFiles().ExportAsync(PathOf("GDesk-Pruefpaket.zip"), await business.AuditPackageAsync(company), CancellationToken.None);

        using var package = ZipFile.OpenRead(PathOf("GDesk-Pruefpaket.zip"));
        string Read(string name) { using var reader = new StreamReader(package.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
        // The journal table is CSV with quoted fields, so the document number appears as "KB-1".
        Assert.Contains("\"KB-1\"", Read("tabellen/JournalEntries.csv"));
        // The original is stored under its document id in "N" format, 32 hex digits without
        // hyphens, keeping its extension and exact bytes.
        Assert.Equal("%PDF-1.4\n%%EOF\n", Read($"originale/{original.DocumentId:N}.pdf"));
        // SHA256SUMS.json lists the original's path in the package.
        Assert.Contains($"originale/{original.DocumentId:N}.pdf", Read("SHA256SUMS.json"));
        Assert.Contains("RenmeVikPruefpaket", Read("index.xml"));
    }

    /// <summary>
    /// A recurring template due 1 April produces a new draft, and the template moves on one month.
    /// </summary>
    [Fact]
    public async Task RecurringInvoiceGeneratesTheDueDraftAndMovesToTheNextMonth()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, Actor));
        await business.SaveAsync(await business.LoadAsync(company), company, "company-profile", Profile());
        var data = await business.LoadAsync(company);
        var source = Draft(data, accounts, new(2026, 3, 2));
        await business.SaveAsync(data, source.Id, "document", source);

        // The repeat window stores the template; the templates window generates the draft due on its next date.
        var template = new RecurringInvoice(Guid.NewGuid(), "Monatliche Beratung", source.Id, new(2026, 4, 1), 1, true, null, 1);
        await business.SaveAsync(await business.LoadAsync(company), template.Id, "recurring", template);
        await business.GenerateRecurringAsync(await business.LoadAsync(company), template.Id, template.NextDate);

        data = await business.LoadAsync(company);
        // The generated draft is the one document whose id differs from the source.
        var generated = Assert.Single(data.Documents, x => x.Id != source.Id);
        // The due date is 15 April, the generated date plus the same 14 days the source had. Gross
        // stays 119.00, and the generated draft carries no assurance.
        Assert.Equal((DocumentState.Draft, new DateOnly(2026, 4, 1), new DateOnly(2026, 4, 15), 119m, (InvoiceAssurance?)null),
            (generated.State, generated.Date, generated.DueDate, generated.Gross, generated.Assurance));
        // After the run, NextDate is 1 May and LastRun is 1 April.
        Assert.Equal((new DateOnly(2026, 5, 1), (DateOnly?)new DateOnly(2026, 4, 1)), (data.Recurring[0].NextDate, data.Recurring[0].LastRun));
    }

    /// <summary>
    /// A booking template due 31 March is posted once, and its next date becomes the last day of
    /// April.
    /// </summary>
    [Fact]
    public async Task BookingTemplateIsPostedWhenDueAndMovesToTheNextMonth()
    {
        var session = await CreatePlainAsync();
        var (company, _, accounts) = await CompanyAsync(session.Database);
        var business = new BusinessService(new SqliteBusinessStore(session.Database, Actor));
        // The repeat window takes the balanced journal draft as the template's lines.
        var template = new BookingTemplate(Guid.NewGuid(), "Kasse an Bank", new(2026, 3, 31), 1, "GT", "Geldtransit",
            [new(accounts["1200"], 50m, 0m), new(accounts["1000"], 0m, 50m)], true, null, 31);
        await business.SaveAsync(await business.LoadAsync(company), template.Id, "booking-template", template);
        await business.RunBookingAsync(await business.LoadAsync(company), template.Id, template.NextDate, true);

        var journal = Assert.Single((await new WorkspaceService(new SqliteWorkspaceStore(session.Database)).LoadAsync(company)).Journal);
        // The document number joins the template's "GT" prefix with the booking date as yyyyMMdd,
        // so 31 March 2026 gives GT-20260331.
        Assert.Equal(("GT-20260331", new DateOnly(2026, 3, 31), 50m), (journal.DocumentNumber, journal.BookingDate, journal.Total));
        // April has no 31st, so one month after 31 March the template is next due on 30 April.
        Assert.Equal(new DateOnly(2026, 4, 30), Assert.Single((await business.LoadAsync(company)).BookingTemplates).NextDate);
    }
}
