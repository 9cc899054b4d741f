/*
 * Runs the jobs a user starts from the desktop program end to end against a plain ledger file:
 * bank statement import and matching, fixed assets and their depreciation, the VAT return with
 * text and XML output, the tax-return handover preparation, the EXTF batch export, the trial
 * balance and statements with a CSV and PDF table, and chart import with tax configuration.
 * Private helpers seed a company with twelve monthly periods and eight accounts, an open customer
 * item, an approved tax setup and a reviewed March sale, and tests chain those they need. Each
 * service takes a revision or version from a load and expects it back on the next write, so tests
 * reload between writes.
 */
using RenmeVik.Application.Assets;
using RenmeVik.Application.Banking;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Business;
using RenmeVik.Application.Configuration;
using RenmeVik.Application.Datev;
using RenmeVik.Application.Elster;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Partners;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Vat;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Assets;
using RenmeVik.Domain.Banking;
using RenmeVik.Domain.Bookings;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Datev;
using RenmeVik.Domain.Invoices;
using RenmeVik.Domain.Partners;
using RenmeVik.Domain.Vat;
using RenmeVik.Infrastructure.Assets;
using RenmeVik.Infrastructure.Banking;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Configuration;
using RenmeVik.Infrastructure.Datev;
using RenmeVik.Infrastructure.Elster;
using RenmeVik.Infrastructure.Invoices;
using RenmeVik.Infrastructure.Partners;
using RenmeVik.Infrastructure.Persistence;
using RenmeVik.Infrastructure.Reports;
using RenmeVik.Infrastructure.Vat;
using RenmeVik.Tests.Infrastructure;

namespace RenmeVik.Tests.Jobs;

/// <summary>
/// The accounting jobs a user starts from the Avalonia program, each through the services, stores and file classes the
/// view builds, against a real ledger file.
/// </summary>
public class AccountingJobTests : LedgerFolder
{

    /// <summary>A company with the year 2026 in monthly periods and a small chart.</summary>
    private static async Task<(Guid Company, Dictionary<string, Guid> Accounts)> CompanyAsync(LocalLedgerDatabase database)
    {
        // The workspace is only needed for seeding; later services open their own stores over the
        // same database.
        var workspace = new WorkspaceService(new SqliteWorkspaceStore(database));
        var company = (await workspace.CreateCompanyAsync("Muster GmbH")).Id;
        await workspace.AddFiscalYearAsync(company, new(2026, 1, 1), new(2026, 12, 31));
        // Reloaded to get the year the periods are added to; Assert.Single fails if more than one
        // year exists.
        var year = Assert.Single((await workspace.LoadAsync(company)).Years);
        // One period per month; DaysInMonth gives February 28 days because the year is not a leap
        // year.
        for (var month = 1; month <= 12; month++)
            await workspace.AddPeriodAsync(year, new(2026, month, 1), new(2026, month, DateTime.DaysInMonth(2026, month)));
        // Eight accounts: asset, bank, input VAT, output VAT, capital, two expense accounts and
        // revenue; tests reach them by number through the returned dictionary.
        foreach (var (number, name, type) in new[] { ("0420", "Büroeinrichtung", AccountType.Asset), ("1200", "Bank", AccountType.Asset),
            ("1576", "Vorsteuer 19 %", AccountType.Asset), ("1776", "Umsatzsteuer 19 %", AccountType.Liability), ("0800", "Gezeichnetes Kapital", AccountType.Equity),
            ("4830", "Abschreibungen", AccountType.Expense), ("4930", "Bürobedarf", AccountType.Expense), ("8400", "Erlöse 19 %", AccountType.Revenue) })
            await workspace.AddAccountAsync(company, number, name, type);
        // Reloaded after seeding so the dictionary holds the stored Ids keyed by account number.
        return (company, (await workspace.LoadAsync(company)).Accounts.ToDictionary(x => x.Number, x => x.Id));
    }

    /// <summary>A customer with personal account 10000, a posted sale and its registered open item over 119.00 EUR.</summary>
    private static async Task<(Guid Debtor, Guid Invoice)> OpenItemAsync(LocalLedgerDatabase database, Guid company, Dictionary<string, Guid> accounts)
    {
        var partners = new PartnerService(new SqlitePartnerStore(database, Actor));
        var customer = await partners.CreateAsync(company, "K-1", PartnerRole.Customer, new PartnerProfile("Kunde AG"));
        // Linking the personal account moves the customer to version 2, which the invoice draft
        // below passes.
        await partners.CreateAccountAsync(company, customer, 1, "10000", "Kunde AG");
        var debtor = Assert.Single((await partners.LoadAsync(company)).PersonalAccounts).AccountId;
        // The sale debits the debtor 119 against revenue 100 and VAT 19, so the open item is the
        // gross 119.
        var sale = await Bookings(database).PostAsync(new(company, new(2026, 1, 10), "AR-1", "Beratung",
            [new(debtor, 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        var invoices = new InvoiceService(new SqliteInvoiceStore(database, Actor));
        // The invoice catalog's revision is read in the same expression, and sale.Id ties the
        // registered invoice to the posted sale.
        var id = await invoices.RegisterAsync(company, (await invoices.LoadAsync(company)).Revision, new InvoiceDraft(customer, 2, InvoiceKind.Outgoing,
            InvoiceNature.Invoice, "RE-2026-1", new(2026, 1, 10), new(2026, 1, 24), "Beratung Januar", "Geprüft", sale.Id, null, null,
            [new InvoiceLine("Beratung", 100m, 19m, TaxCategory.OutputVat, 1900, "19 % USt")]));
        // The debtor account and the invoice Id are what the bank test needs to post and match its
        // payment.
        return (debtor, id);
    }

    /// <summary>An approved tax basis for 2026 (accrual method, 19 % output VAT on 8400), saved as the tax window saves it.</summary>
    private static Task ApprovedTaxAsync(LocalLedgerDatabase database, Guid company, Dictionary<string, Guid> accounts) =>
        new ConfigurationService(new SqliteConfigurationStore(database, Actor), new LocalConfigurationFiles()).SaveTaxAsync(company, 0,
            new TaxConfiguration(true, "Vom Steuerberater geprüft", [new TaxPolicyPeriod(new(2026, 1, 1), new(2026, 12, 31), TaxationMethod.Agreed, "Sollversteuerung laut Bescheid")],
                [new TaxKey("USt19", "Umsatzsteuer 19 %", TaxCategory.OutputVat, 1900, accounts["1776"], new(2026, 1, 1), new(2026, 12, 31), "§ 12 Abs. 1 UStG")],
                [new TaxAccountAssignment(accounts["8400"], "USt19", new(2026, 1, 1), new(2026, 12, 31))]));

    /// <summary>A posted March sale of 100.00 EUR plus 19 % VAT, reviewed for the return and the monthly settings saved, as the VAT view does.</summary>
    private static async Task<VatService> ReviewedSaleAsync(LocalLedgerDatabase database, Guid company, Dictionary<string, Guid> accounts)
    {
        // The approved tax setup comes first: the policy read from LoadAsync below is dereferenced
        // with !, so it has to exist by then.
        await ApprovedTaxAsync(database, company, accounts);
        // A March sale to the bank: bank debit 119, revenue credit 100, VAT credit 19.
        await Bookings(database).PostAsync(new(company, new(2026, 3, 10), "AR-7", "Beratung März",
            [new(accounts["1200"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        // Built with its own actor string, unlike the stores that use Actor.
        var vat = new VatService(new SqliteVatStore(database, "SelbenixDesk Avalonia"), new LocalVatFiles(), new LocalVatXmlFiles());
        var data = await vat.LoadAsync(company);
        // 0 is passed as the expected prior settings revision, as the first tax save in the chart
        // test passes 0; the policy version ties the settings to the approved tax setup.
        await vat.SaveSettingsAsync(company, 2026, 0, VatFrequency.Monthly, data.Policy!.Version, "Monatlich laut Bescheid");
        // The freshly posted March sale is the only journal the year's selection offers for
        // review.
        var journal = Assert.Single(data.RelevantJournals(2026));
        // The line order is checked because the assignments below refer to lines by position.
        Assert.Equal(["1200", "8400", "1776"], journal.Lines.Select(x => x.AccountNumber));
        await vat.SaveReviewAsync(company, 2026, journal.Id, 0, data.Policy.Version, false, "Rechnung geprüft",
            [new VatAssignment(1, "81", new(2026, 3, 10), 100m, null, "Rechnung AR-7"), new VatAssignment(2, "T81", new(2026, 3, 10), 19m, null, "USt laut Rechnung")]);
        return vat;
    }

    [Fact]
    public async Task BankStatementsComeInByCsvProfileAndCamtAndAMovementPaysTheOpenItemUntilUndone()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        var (debtor, invoice) = await OpenItemAsync(session.Database, company, accounts);
        // The customer's payment: bank debit 119, debtor credit 119, the full open item.
        var payment = await Bookings(session.Database).PostAsync(new(company, new(2026, 1, 20), "BA-1", "Zahlung Kunde AG",
            [new(accounts["1200"], 119m, 0m), new(debtor, 0m, 119m)]));
        // The CSV profile is kept as the profile window keeps it.
        const string iban = "DE02120300000000202051";
        // The business store keeps the profile as the profile window would.
        var business = new BusinessService(new SqliteBusinessStore(session.Database, Actor));
        // The separator ";", the date pattern "dd.MM.yyyy" and the decimal ",", together with the
        // column names, match the CSV written below; the profile also carries the account's IBAN,
        // which the CAMT file repeats.
        var written = new CsvProfile(Guid.NewGuid(), "Sparkasse", ";", "dd.MM.yyyy", ",", iban, "Buchungstag", "", "Betrag", "", "",
            "Name", "", "Verwendungszweck", "Referenz", "", "utf-8");
        // Saved under the kind "csv-profile" with the profile's own Id, then read back, so the
        // import uses the stored profile rather than the object built here.
        await business.SaveAsync(await business.LoadAsync(company), written.Id, "csv-profile", written);
        var profile = Assert.Single((await business.LoadAsync(company)).Latest<CsvProfile>("csv-profile"));
        var csv = PathOf("umsaetze.csv");
        // Two rows: an incoming 119,00 under reference SPK-1 and an outgoing -12,50 under SPK-2.
        await File.WriteAllTextAsync(csv, "Buchungstag;Betrag;Name;Verwendungszweck;Referenz\r\n"
            + "20.01.2026;119,00;Kunde AG;RE-2026-1;SPK-1\r\n21.01.2026;-12,50;Sparkasse;Kontoführung;SPK-2\r\n");
        var camt = PathOf("auszug.xml");
        // The CAMT statement continues from the CSV rows: 119 - 12.50 = 106.50 opening, plus one
        // booked credit of 50 under SPK-3, gives the 156.50 closing balance.
        await File.WriteAllTextAsync(camt, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Document xmlns="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08"><BkToCstmrStmt><Stmt><Id>2026-01-22</Id>
            <Acct><Id><IBAN>{iban}</IBAN></Id><Ccy>EUR</Ccy></Acct>
            <Bal><Tp><CdOrPrtry><Cd>OPBD</Cd></CdOrPrtry></Tp><Amt Ccy="EUR">106.50</Amt><CdtDbtInd>CRDT</CdtDbtInd><Dt><Dt>2026-01-22</Dt></Dt></Bal>
            <Bal><Tp><CdOrPrtry><Cd>CLBD</Cd></CdOrPrtry></Tp><Amt Ccy="EUR">156.50</Amt><CdtDbtInd>CRDT</CdtDbtInd><Dt><Dt>2026-01-22</Dt></Dt></Bal>
            <Ntry><Amt Ccy="EUR">50.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><Sts><Cd>BOOK</Cd></Sts><BookgDt><Dt>2026-01-22</Dt></BookgDt><ValDt><Dt>2026-01-22</Dt></ValDt>
            <AcctSvcrRef>SPK-3</AcctSvcrRef><NtryDtls><TxDtls><Refs><EndToEndId>E2E-7</EndToEndId></Refs><RltdPties><Dbtr><Nm>Muster KG</Nm></Dbtr></RltdPties>
            <RmtInf><Ustrd>Anzahlung</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry></Stmt></BkToCstmrStmt></Document>
            """);

        var bank = new BankService(new SqliteBankStore(session.Database, Actor), new LocalBankParser(), new LocalBankFiles());
        // The preview maps the CSV through the profile; importing it stores both movements.
        await bank.ImportAsync(await bank.PreviewMappedAsync(company, accounts["1200"], csv, profile));
        // Previewing the same file a second time flags both of its references as already imported.
        var again = await bank.PreviewMappedAsync(company, accounts["1200"], csv, profile);
        Assert.Equal(["SPK-1", "SPK-2"], again.DuplicateReferences);
        // An amount in the other number format and a file that repeats a reference are refused in the preview.
        foreach (var rows in new[] { "22.01.2026;2,500.00;Kunde AG;RE-2026-2;SPK-4\r\n", "22.01.2026;5,00;A;B;SPK-5\r\n23.01.2026;6,00;A;B;SPK-5\r\n" })
        {
            // The file is overwritten on each pass, so each preview sees only that pass's rows.
            await File.WriteAllTextAsync(csv, "Buchungstag;Betrag;Name;Verwendungszweck;Referenz\r\n" + rows);
            // The first row writes 2,500.00 against the profile's comma decimal; the second pair
            // repeats SPK-5 within one file.
            await Assert.ThrowsAsync<RenmeVik.Domain.DomainValidationException>(() => bank.PreviewMappedAsync(company, accounts["1200"], csv, profile));
        }
        // The CAMT file is read without a profile.
        await bank.ImportAsync(await bank.PreviewAsync(company, accounts["1200"], camt));
        var catalog = await bank.LoadAsync(company);
        // The three movements come back in import order with their signs kept, the outgoing fee as
        // -12.5.
        Assert.Equal([("SPK-1", 119m), ("SPK-2", -12.5m), ("SPK-3", 50m)], catalog.Entries.Select(x => (x.Movement.Reference, x.Movement.Amount)));
        // The CAMT entry's debtor name, end-to-end reference and unstructured remittance text are
        // kept on the movement.
        Assert.Equal(("Muster KG", "E2E-7", "Anzahlung"), (catalog.Entries[2].Movement.Name, catalog.Entries[2].Movement.EndToEnd, catalog.Entries[2].Movement.Purpose));

        // The first movement is matched to the payment journal and pays the open item.
        var entry = catalog.Entries[0];
        // The match takes both the bank catalog's and the invoice catalog's revision, since it
        // writes to both; 119 equals the open item, so it pays it in full.
        await bank.MatchAsync(company, catalog.Revision, catalog.Invoices.Revision, new BankMatchCommand(entry.Id, payment.Id, 119m, invoice, null, "Zahlung RE-2026-1"));
        var matched = await bank.LoadAsync(company);
        // Active leaves out undone matches; exactly one is active after this match.
        var match = Assert.Single(BankRules.Active(matched.History));
        // The match itself created the payment on the invoice, so no separate allocation is
        // needed.
        Assert.True(match.CreatedPayment);
        var item = matched.Invoices.Invoices.Single(x => x.Id == invoice);
        // With the 119 paid, nothing remains at month end.
        Assert.Equal(0m, InvoiceRules.Project(item, matched.Invoices.Events, new(2026, 1, 31)).Remaining);

        // Both revisions come from the load taken after the match, not from the older catalog.
        await bank.UndoAsync(company, matched.Revision, matched.Invoices.Revision, match.Id, new(2026, 1, 31), "Falsch zugeordnet");
        var undone = await bank.LoadAsync(company);
        Assert.Empty(BankRules.Active(undone.History));
        // Undoing the match also removes the payment it created, so the full 119 is open again.
        Assert.Equal(119m, InvoiceRules.Project(item, undone.Invoices.Events, new(2026, 1, 31)).Remaining);
    }

    [Fact]
    public async Task AssetIsRegisteredItsDepreciationPostedFromTheProposalMatchedUndoneVoidedAndExported()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        var bookings = Bookings(session.Database);
        // A purchase of 1200 net plus 228 input VAT, which is 19 % of 1200, paid by bank with
        // 1428.
        var purchase = await bookings.PostAsync(new(company, new(2026, 1, 15), "ER-1", "Schreibtisch",
            [new(accounts["0420"], 1200m, 0m), new(accounts["1576"], 228m, 0m), new(accounts["1200"], 0m, 1428m)]));
        // Built with its own actor string, unlike the stores that use Actor.
        var assets = new AssetService(new SqliteAssetStore(session.Database, "SelbenixDesk Avalonia"), new LocalAssetFiles());
        var start = await assets.LoadAsync(company);
        // As the registration window sends it: no original document chosen.
        var id = await assets.RegisterAsync(company, start.Revision, new AssetDraft("A-1", new AssetProfile("Schreibtisch", "Büro 1", ""),
            new(2026, 1, 15), new(2026, 1, 15), 1200m, 0m, 12, accounts["0420"], accounts["4830"], purchase.Id, 0, null, true, "Rechnung geprüft"));

        // The proposal becomes a booking through the booking form's two lines, then is matched to it.
        var proposal = await assets.ProposeAsync(company, id, new(2026, 1, 31), false, null, null);
        // Depreciation debits the expense account 4830 and credits the asset account 0420; January
        // is open and no journal matches yet.
        Assert.Equal((100m, accounts["4830"], accounts["0420"], true, 0), (proposal.Amount, proposal.DebitAccountId, proposal.CreditAccountId, proposal.PeriodOpen, proposal.MatchingJournalIds.Count));
        // The proposal's document number may be null, and the booking needs a string, so "" stands
        // in.
        var posted = await bookings.PostAsync(new(company, proposal.Date, proposal.DocumentNumber ?? "", proposal.Description,
            [new(proposal.DebitAccountId, proposal.Amount, 0m), new(proposal.CreditAccountId, 0m, proposal.Amount)]));
        // Proposing again for the same date now finds the journal just posted.
        var ready = await assets.ProposeAsync(company, id, proposal.Date, false, null, null);
        Assert.Equal([posted.Id], ready.MatchingJournalIds);
        var catalog = await assets.LoadAsync(company);
        var asset = Assert.Single(catalog.Assets);
        // The change carries the asset's next version and the posted journal's Id, which links the
        // depreciation to that booking.
        await assets.ChangeAsync(company, catalog.Revision, new AssetChange(Guid.NewGuid(), id, asset.Version + 1, AssetAction.Depreciation,
            ready.Date, ready.Amount, posted.Id, null, null, null, null, "AfA Januar"));
        // At year end the assigned depreciation is 100, so the book value is 1200 - 100 = 1100;
        // the year's plan is the full 1200 over twelve months.
        var view = await assets.LoadViewAsync(company, new(2026, 12, 31));
        var projection = Assert.Single(view.Projections);
        Assert.Equal((100m, 1100m, 1200m, 100m), (projection.AssignedDepreciation, projection.AssignedBookValue, view.YearPlan, view.YearAssigned));
        var export = PathOf("Anlage-A-1.txt");
        // The text export reports the depreciation assigned up to the cutoff.
        await assets.ExportAsync(company, id, new(2026, 12, 31), export);
        Assert.Contains("Zugeordnete AfA bis Stichtag 100.00 EUR", await File.ReadAllTextAsync(export));

        // The depreciation link is undone, then the registration is voided.
        asset = Assert.Single(view.Catalog.Assets);
        // Exactly one depreciation link is active; the undo below names it by Id.
        var link = Assert.Single(AssetRules.ActiveDepreciations(asset.Changes));
        // The undo carries no amount or journal of its own, only the link it cancels.
        await assets.ChangeAsync(company, view.Catalog.Revision, new AssetChange(Guid.NewGuid(), id, asset.Version + 1, AssetAction.UndoDepreciation,
            link.Date, 0m, null, link.Id, null, null, null, "Falscher Monat"));
        // Reloaded because the undo changed both the catalog revision and the asset version.
        catalog = await assets.LoadAsync(company);
        await assets.ChangeAsync(company, catalog.Revision, new AssetChange(Guid.NewGuid(), id, catalog.Assets[0].Version + 1, AssetAction.Voided,
            new(2026, 2, 1), 0m, null, null, null, null, null, "Doppelt erfasst"));
        projection = Assert.Single((await assets.LoadViewAsync(company, new(2026, 12, 31))).Projections);
        // After voiding, nothing is assigned and the year's plan drops to 0.
        Assert.Equal(("Erfassung aufgehoben", 0m, 0m), (projection.Status, projection.AssignedDepreciation, projection.YearPlan));
    }

    [Fact]
    public async Task VatReturnIsPreviewedFromTheReviewedBookingSavedAndWrittenAsTextAndElsterXml()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        var vat = await ReviewedSaleAsync(session.Database, company, accounts);

        // Previews the return for period 3, the March month given by the monthly settings.
        var preview = await vat.PreviewAsync(company, 2026, 3, false);
        var kz81 = preview.Result.Values.Single(x => x.Code == "81");
        // Kz81 declares the 100 net; the tax computed from it, 19, equals the 19 actually booked
        // on 1776.
        Assert.Equal((100m, 19m, 19m), (kz81.DeclaredAmount, kz81.Tax, kz81.BookedTax));
        // The output tax of 19 is the whole payable amount, with no warnings.
        Assert.Equal((19m, 19m, 0), (preview.Result.OutputTax, preview.Result.Payable, preview.Result.Warnings.Count));
        var id = await vat.SaveReportAsync(company, preview, "Geprüft", false);
        var report = Assert.Single((await vat.LoadAsync(company)).Reports);
        // The saved report keeps the period code 3 and the payable 19.
        Assert.Equal((id, 3, 19m), (report.Id, report.PeriodCode, report.Payable));

        var text = PathOf("UStVA-Pruefnachweis.txt");
        // The text evidence writes amounts in German format with a decimal comma.
        await vat.ExportAsync(company, id, text);
        Assert.Contains("Kz83: 19,00 EUR", await File.ReadAllTextAsync(text));
        var options = new VatXmlOptions(2026, "9198012345678", "Muster GmbH");
        // The XML writes Kz81 as whole euros and Kz83 with a decimal point, unlike the text
        // export.
        var xml = await vat.PreviewXmlAsync(company, id, options, new(2026, 4, 8));
        Assert.Contains("<Kz81>100</Kz81>", xml.Xml);
        Assert.Contains("<Kz83>19.00</Kz83>", xml.Xml);
        var file = PathOf(xml.FileName);
        // The export is given the previewed result and is expected to write exactly its bytes.
        await vat.ExportXmlAsync(company, id, options, xml, file);
        Assert.Equal(xml.Bytes, await File.ReadAllBytesAsync(file));
    }

    [Fact]
    public async Task ElsterPreparationInventoriesThePackageHandsOverTheSavedReturnRunsTheSelfTestAndWritesTheEvidence()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        var vat = await ReviewedSaleAsync(session.Database, company, accounts);
        // A saved VAT report is needed before the handover can refer to it.
        var report = await vat.SaveReportAsync(company, await vat.PreviewAsync(company, 2026, 3, false), "Geprüft", false);
        // A small folder stands in for the unpacked ERiC package; only its files are listed and hashed.
        var package = Directory.CreateDirectory(PathOf("ERiC-42.0")).FullName;
        // Four files are written, but liesmich.bin is expected to be left out of the inventory.
        foreach (var (name, text) in new[] { ("lib/libericapi.so", "bibliothek"), ("include/ericapi.h", "int EricBearbeiteVorgang();"), ("Schnittstellenbeschreibungen/UStVA_2026.xsd", "<xs:schema/>"), ("lib/liesmich.bin", "ohne Nachweis") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(package, name))!);
            await File.WriteAllTextAsync(Path.Combine(package, name), text);
        }

        var inspector = new LocalEricPackageInspector();
        var elster = new ElsterService(new SqliteElsterStore(session.Database, "SelbenixDesk Avalonia", inspector), inspector, new LocalElsterFiles());
        var inventory = await elster.InspectAsync(package);
        // The three files come back in ordinal order: "S" sorts before "i" and "l" because
        // uppercase letters come first.
        Assert.Equal(["Schnittstellenbeschreibungen/UStVA_2026.xsd", "include/ericapi.h", "lib/libericapi.so"], inventory.Files.Select(x => x.Path));
        var workspace = await elster.LoadAsync(company);
        // The profile embeds the inventory, so the package check is kept with it.
        await elster.SaveProfileAsync(company, workspace.Revision, new ElsterProfileDraft("4711", true, true, "Herstellerportal geprüft", inventory));
        workspace = await elster.LoadAsync(company);
        // With the inventory saved, the readiness text no longer reports the package as missing.
        Assert.DoesNotContain("ERiC-Paket fehlt", ElsterService.Readiness(workspace.Profiles[^1]));
        // The workspace offers the saved VAT report for handover.
        Assert.Equal(report, Assert.Single(workspace.VatReports).Id);

        // The handover takes field 81 from the saved report as the whole-euro text "100".
        var prepared = await elster.PreviewAsync(company, report, "Übergabe März");
        Assert.Equal("100", prepared.Payload.Preparation.Fields.Single(x => x.Code == "81").Value);
        // The saved handover's Id is used for the evidence export below.
        var handover = await elster.SavePreparationAsync(company, prepared);
        // The self test needs the revision taken after the preparation was saved.
        var selfTest = await elster.RunSelfTestAsync(company, (await elster.LoadAsync(company)).Revision, "Selbsttest");
        // Each self-test case reports its name, which becomes the failure message if it did not
        // pass.
        Assert.All((await elster.ReadAsync(company, selfTest)).Payload.SelfTest.Cases, x => Assert.True(x.Passed, x.Name));
        // The history lists the profile, the preparation and the self test in the order they were
        // saved.
        Assert.Equal(["Profil", "Vorbereitung", "Selbsttest"], (await elster.LoadAsync(company)).History.Select(x => x.Kind));
        var evidence = PathOf("ELSTER-Pruefnachweis.txt");
        // The evidence text repeats field 81 from the handover.
        await elster.ExportAsync(company, handover, evidence);
        Assert.Contains("Kz81: 100 EUR", await File.ReadAllTextAsync(evidence));
    }

    [Fact]
    public async Task DatevBatchIsPreparedExportedAsExtfFileAndWrittenAgainUnchanged()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        // The approved tax setup assigns USt19 to 8400, which the automatic tax on the first
        // exported row relies on.
        await ApprovedTaxAsync(session.Database, company, accounts);
        var bookings = Bookings(session.Database);
        await bookings.PostAsync(new(company, new(2026, 3, 10), "AR-7", "Beratung März", [new(accounts["1200"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        // A second booking whose accounts carry no tax assignment, for comparison with the sale.
        await bookings.PostAsync(new(company, new(2026, 3, 12), "KB-3", "Druckerpapier", [new(accounts["4930"], 50m, 0m), new(accounts["1200"], 0m, 50m)]));
        // Built with its own actor string, unlike the stores that use Actor.
        var datev = new DatevService(new SqliteDatevStore(session.Database, "MelteVio Avalonia"), new LocalDatevFiles());
        var source = (await datev.LoadAsync(company)).Source;
        // Each of the four booked accounts is mapped to its own number; 0420 and the other
        // accounts are left unmapped.
        var settings = new DatevSettings(29098, 55003, 4, new(2026, 1, 1), new(2026, 3, 1), new(2026, 3, 31), "Buchungsstapel", true, "Zielkonten abgestimmt",
            [.. source.Accounts.Where(x => x.Number is "1200" or "1776" or "4930" or "8400").Select(x => new DatevMapping(x.Id, x.Number))]);

        var preview = await datev.PreviewAsync(company, settings);
        // The three-line sale becomes a single 119 row from bank against 8400 with automatic tax;
        // the expense row of 50 has none.
        Assert.Equal([(119m, "1200", "8400", true), (50m, "4930", "1200", false)], preview.Rows.Select(x => (x.Amount, x.Account, x.CounterAccount, x.AutomaticTax is not null)));
        var path = PathOf("EXTF_Buchungsstapel.csv");
        var id = await datev.ExportAsync(company, preview, path, false);
        // The file is decoded as code page 1252 through the provider instance, which needs no
        // registration; lines are split on CRLF.
        var lines = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(await File.ReadAllBytesAsync(path)).Split("\r\n");
        // The first line is the fixed EXTF header with the format name.
        Assert.StartsWith("\"EXTF\";700;21;\"Buchungsstapel\";13;", lines[0]);
        // The second line holds the column names, starting with the amount and the debit/credit
        // flag.
        Assert.StartsWith("Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;", lines[1]);
        // Amounts use a decimal comma and "S" marks debit; account and counter account follow,
        // then the document number and the text.
        Assert.StartsWith("119,00;\"S\";;;;;1200;8400;\"\";1003;\"AR-7\";;;\"Beratung März\";", lines[2]);
        Assert.StartsWith("50,00;\"S\";;;;;4930;1200;\"0040\";1203;\"KB-3\";", lines[3]);

        var copy = PathOf("EXTF_Buchungsstapel-Kopie.csv");
        // Written again from the stored export, it has to match the first file byte for byte.
        await datev.WriteAgainAsync(company, id, copy);
        Assert.Equal(await File.ReadAllBytesAsync(path), await File.ReadAllBytesAsync(copy));
        var export = Assert.Single((await datev.LoadAsync(company)).Exports);
        // The stored export records its two rows and a status saying the import has not been
        // checked.
        Assert.Equal((id, 2, "Datei geschrieben – Import ungeprüft"), (export.Id, export.RowCount, export.Status));
        // Previewing the same settings again reports the saved export as covering the same range.
        Assert.Equal([id], (await datev.PreviewAsync(company, settings)).OverlappingExports);
    }

    [Fact]
    public async Task TrialBalanceAndStatementsAreComputedForAMonthAndTheTableIsSavedAsCsv()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        var bookings = Bookings(session.Database);
        // The capital entry in January becomes the opening balance when March is reported.
        await bookings.PostAsync(new(company, new(2026, 1, 2), "EB-1", "Stammkapital", [new(accounts["1200"], 10000m, 0m), new(accounts["0800"], 0m, 10000m)]));
        await bookings.PostAsync(new(company, new(2026, 3, 10), "AR-7", "Beratung März", [new(accounts["1200"], 119m, 0m), new(accounts["8400"], 0m, 100m), new(accounts["1776"], 0m, 19m)]));
        await bookings.PostAsync(new(company, new(2026, 3, 12), "KB-3", "Druckerpapier", [new(accounts["4930"], 50m, 0m), new(accounts["1200"], 0m, 50m)]));
        (DateOnly From, DateOnly Until) march = (new(2026, 3, 1), new(2026, 3, 31));

        // The trial balance covers March alone.
        var balance = await new TrialBalanceService(new SqliteTrialBalanceSource(session.Database)).GetAsync(company, march.From, march.Until);
        var bank = balance.Rows.Single(x => x.Number == "1200").Amounts;
        // Bank opens at 10000, takes 119 in and 50 out during March, and closes at 10000 + 119 -
        // 50 = 10069.
        Assert.Equal((10000m, 119m, 50m, 10069m), (bank.OpeningDebit, bank.PeriodDebit, bank.PeriodCredit, bank.ClosingDebit));
        // Period totals are 119 + 50 = 169 per side; closing debit is bank 10069 plus expense 50,
        // and closing credit is capital 10000 plus revenue 100 plus VAT 19, both 10119.
        Assert.Equal((10000m, 10000m, 169m, 169m, 10119m, 10119m), (balance.Totals.OpeningDebit, balance.Totals.OpeningCredit, balance.Totals.PeriodDebit,
            balance.Totals.PeriodCredit, balance.Totals.ClosingDebit, balance.Totals.ClosingCredit));
        var statements = await new FinancialStatementsService(new SqliteTrialBalanceSource(session.Database)).GetAsync(company, march.From, march.Until);
        // Assets 10069, VAT liability 19, capital 10000, revenue 100 and expenses 50.
        Assert.Equal((10069m, 19m, 10000m, 100m, 50m), (statements.Assets.Total, statements.Liabilities.Total, statements.Equity.Total, statements.Revenue.Total, statements.Expenses.Total));
        // The result is 100 - 50 = 50, and liabilities plus equity plus result, 19 + 10000 + 50 =
        // 10069, equals the assets, so the statements balance.
        Assert.Equal((50m, 10069m, true), (statements.PeriodResult, statements.TotalPassives, statements.IsBalanced));

        // The table as the reports view builds it, saved through the export panel's CSV choice.
        var table = new ExportTable("Summen- und Saldenliste", "Muster GmbH", "01.03.2026 bis 31.03.2026",
            ["Konto", "Bezeichnung", "Aktiv", "Vortrag Soll", "Vortrag Haben", "Umsatz Soll", "Umsatz Haben", "Saldo Soll", "Saldo Haben"],
            [.. balance.Rows.Where(x => x.HasValues).Select(x => (IReadOnlyList<object?>)[x.Number, x.Name, x.IsActive, x.Amounts.OpeningDebit, x.Amounts.OpeningCredit,
                x.Amounts.PeriodDebit, x.Amounts.PeriodCredit, x.Amounts.ClosingDebit, x.Amounts.ClosingCredit])]);
        // The CSV is written through the same table export class the export panel uses.
        var path = PathOf("Summen-und-Saldenliste.csv");
        await new LocalTableExportFiles().SaveAsync(table, path);
        var lines = (await File.ReadAllTextAsync(path)).Split("\r\n");
        // The title, company and range come first, each quoted on its own line, followed by an
        // empty line.
        Assert.Equal(["\"Summen- und Saldenliste\"", "\"Muster GmbH\"", "\"01.03.2026 bis 31.03.2026\"", ""], lines[..4]);
        // Index 6 is expected to be the bank row: text is quoted, the flag is "Ja" and amounts use
        // a decimal comma without thousands grouping.
        Assert.Equal("\"1200\";\"Bank\";Ja;10000,00;0,00;119,00;50,00;10069,00;0,00", lines[6]);

        // The same table as PDF, as the export panel's PDF choice writes it; its text is read back with pdftotext (poppler-utils).
        await File.WriteAllBytesAsync(PathOf("Summen-und-Saldenliste.pdf"), BusinessPdf.Render(table));
        // pdftotext with -layout keeps the columns on one line, and "-" sends the text to standard
        // output.
        using var pdftotext = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", ["-layout", PathOf("Summen-und-Saldenliste.pdf"), "-"]) { RedirectStandardOutput = true })!;
        var text = await pdftotext.StandardOutput.ReadToEndAsync();
        // Unlike the CSV, the PDF groups thousands with a dot, as in 10.000,00.
        Assert.Matches(@"1200\s+Bank\s+Ja\s+10\.000,00\s+0,00\s+119,00\s+50,00\s+10\.069,00\s+0,00", text);
    }

    [Fact]
    public async Task ChartJsonIsImportedKeptAsTemplateAndATaxDraftIsApprovedAndCalculates()
    {
        var session = await CreatePlainAsync();
        var (company, accounts) = await CompanyAsync(session.Database);
        // The chart library is kept in a folder inside the test folder, so saved frameworks are
        // removed with it.
        var configuration = new ConfigurationService(new SqliteConfigurationStore(session.Database, "MelteVio Avalonia"), new LocalConfigurationFiles(),
            new LocalChartLibrary(PathOf("Kontenrahmen")));
        // A chart file in the JSON form the chart files are read in; the account type is the enum number.
        var file = PathOf("Kontenplan.json");
        await File.WriteAllTextAsync(file, """
            { "Format": "RenmeVik.Chart", "Version": 1, "Name": "Eigener Plan", "Edition": "2026", "Source": "Steuerberater Muster", "UsageNote": "Für Muster GmbH",
              "Accounts": [ { "Number": "1200", "Name": "Bank", "Type": 0 }, { "Number": "1000", "Name": "Kasse", "Type": 0 },
                            { "Number": "1771", "Name": "Umsatzsteuer 7 %", "Type": 1 }, { "Number": "8300", "Name": "Erlöse 7 %", "Type": 3 } ] }
            """);

        // The preview compares the file's accounts with the company's chart before anything is
        // written.
        var preview = await configuration.PreviewFileAsync(company, file);
        // 1200 is already in the seeded chart; 1000, 1771 and 8300 are new.
        Assert.Equal([ChartRowStatus.Existing, ChartRowStatus.New, ChartRowStatus.New, ChartRowStatus.New], preview.Rows.Select(x => x.Status));
        await configuration.ApplyChartAsync(company, preview);
        // Saving the preview as a framework puts it into the library.
        var saved = await configuration.SaveFrameworkAsync(preview);
        Assert.Equal(saved.Id, Assert.Single(await configuration.LoadLibraryAsync()).Id);
        // After the chart was applied, previewing the saved framework finds every account
        // existing.
        Assert.All((await configuration.PreviewFrameworkAsync(company, saved.Id)).Rows, x => Assert.Equal(ChartRowStatus.Existing, x.Status));
        var catalog = await configuration.LoadAsync(company);
        var receipt = Assert.Single(catalog.Charts);
        // The receipt keeps the chart's name, its four accounts and the hash of the imported
        // document.
        Assert.Equal(("Eigener Plan", 4, preview.Document.Sha256), (receipt.Name, receipt.AccountCount, receipt.Sha256));
        var number = catalog.Accounts.ToDictionary(x => x.Number, x => x.Id);
        // The eight seeded accounts plus the three new ones give 11.
        Assert.Equal(11, number.Count);

        // The tax window saves a draft first, then the approved version.
        TaxConfiguration Tax(bool approved) => new(approved, "Steuersätze 2026", [new TaxPolicyPeriod(new(2026, 1, 1), new(2026, 12, 31), TaxationMethod.Agreed, "Sollversteuerung")],
            [new TaxKey("USt19", "Umsatzsteuer 19 %", TaxCategory.OutputVat, 1900, number["1776"], new(2026, 1, 1), new(2026, 12, 31), "§ 12 Abs. 1 UStG"),
             new TaxKey("USt7", "Umsatzsteuer 7 %", TaxCategory.OutputVat, 700, number["1771"], new(2026, 1, 1), new(2026, 12, 31), "§ 12 Abs. 2 UStG")],
            [new TaxAccountAssignment(number["8400"], "USt19", new(2026, 1, 1), new(2026, 12, 31)), new TaxAccountAssignment(number["8300"], "USt7", new(2026, 1, 1), new(2026, 12, 31))]);
        // The first save passes 0 and stores a draft as version 1.
        await configuration.SaveTaxAsync(company, 0, Tax(false));
        // The approved save passes the latest version, 1, and becomes version 2.
        await configuration.SaveTaxAsync(company, (await configuration.LoadAsync(company)).TaxRevisions[^1].Version, Tax(true));
        var revisions = (await configuration.LoadAsync(company)).TaxRevisions;
        Assert.Equal([(1, false), (2, true)], revisions.Select(x => (x.Version, x.Configuration.Approved)));
        // A gross 107 on 8300, which is assigned the 7 % key, splits into 100 net and 7 tax.
        var tax = await configuration.CalculateAsync(company, number["8300"], new(2026, 5, 4), 107m, AmountBasis.Gross, 2);
        // The code comes back as "UST7" although the key was saved as "USt7", and the tax goes to
        // 1771, the key's account.
        Assert.Equal(("UST7", 100m, 7m, number["1771"]), (tax.Code, tax.Net, tax.Tax, tax.TaxAccountId));
    }
}
