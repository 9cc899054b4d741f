/*
 * Handles the finance-related actions of the business view model: booking templates, partner
 * statements, the cash day close, EÜR mappings and the EÜR report, the finance overview with a
 * previous-year comparison, CSV import profiles, payment QR settings and reopening saved incoming
 * receipts. Text from bound properties is turned into values by the static helpers Integer,
 * Decimal and Date, which throw DomainValidationException on bad input, so each action stops
 * before anything is saved. Report exports go through ExportTableAsync, which picks PDF or another
 * table format from the chosen file extension. The qrEdited flag keeps unsaved QR edits from being
 * overwritten by LoadPaymentQr until they are saved or ResetFinance runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RenmeVik.Application.Business;
using RenmeVik.Application.Bookings;
using RenmeVik.Application.Reports;
using RenmeVik.Application.Workspace;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Infrastructure.Business;
using RenmeVik.Infrastructure.Reports;
using Microsoft.Win32;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    private async Task SaveBookingTemplateAsync()
    {
        // A null draft stops here with a validation error; a template only copies the draft's
        // document number, description and lines and posts nothing.
        var draft = bookingDraft()
            ?? throw new RenmeVik.Domain.DomainValidationException("Unter Buchen einen ausgeglichenen Entwurf mit Konten und Text vorbereiten. Er wird hier als Vorlage gespeichert und noch nicht gebucht.");
        // TemplateDate is parsed twice, and its day of month becomes the last argument, so a date
        // on the 15th passes 15.
        var template = new BookingTemplate(Guid.NewGuid(), TemplateName, Date(TemplateDate), Integer(Interval), draft.DocumentNumber, draft.Description, draft.Lines, true, null, Date(TemplateDate).Day);
        await Save(template.Id, "booking-template", template);
    }
    private async Task PartnerStatementAsync()
    {
        // StatementPartner is nullable and must be checked before .Value is read.
        if (!StatementPartner.HasValue)
            throw new RenmeVik.Domain.DomainValidationException("Partner auswählen.");
        await ExportTableAsync(BusinessReports.PartnerStatement(Data, StatementPartner.Value, Date(From), Date(Until), CompanyName));
    }
    /// <summary>
    /// Besides returning the snapshot, this rebuilds the cash movement list and updates CashStatus,
    /// so the preview and the close show the same figures.
    /// </summary>
    private (decimal Balance, long Count, string Hash) PreviewCash()
    {
        if (!CashAccount.HasValue)
            throw new RenmeVik.Domain.DomainValidationException("Kassenkonto auswählen und als Kasse speichern.");
        (decimal Balance, long Count, string Hash) snapshot = SqliteBusinessStore.CashSnapshot(Data, CashAccount.Value, Date(CashDate));
        BuildCashMovements();
        CashStatus = $"Buchbestand zum Tagesende: {snapshot.Balance:N2} EUR · {snapshot.Count} Kassenbuchungen";
        Changed(nameof(CashStatus));
        return snapshot;
    }
    private async Task CloseCashAsync()
    {
        // The close needs the explicit review flag, then reruns the preview so the stored expected
        // balance, count and hash come from a fresh snapshot rather than from an older displayed
        // one.
        if (!CashReviewed) throw new RenmeVik.Domain.DomainValidationException("Kassenbestand und Abschluss ausdrücklich freigeben.");
        var snapshot = PreviewCash();
        var counts = new List<CashCount>();
        // Entries are split on ';', trimmed, and empty ones dropped; "50=2;20=3;0,50=4" gives
        // three counts (50×2, 20×3, 0.50×4), and an empty protocol gives an empty list without an
        // error.
        foreach (var text in CountProtocol.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = text.Split('=');
            // Any entry without exactly one '=' (such as "50" or "50=2=3") rejects the whole
            // protocol.
            if (parts.Length != 2) throw new RenmeVik.Domain.DomainValidationException("Zählprotokoll: z. B. 50=2;20=3;0,50=4");
            counts.Add(new CashCount(Decimal(parts[0]), Integer(parts[1])));
        }
        // CashAccount has a value here because PreviewCash throws otherwise; the timestamp is
        // taken in UTC.
        var close = new CashClose(Guid.NewGuid(), CashAccount.Value, Date(CashDate), Decimal(Counted), snapshot.Balance, CashReason, counts, snapshot.Count, snapshot.Hash, "", DateTimeOffset.UtcNow);
        await service.CloseCashAsync(Data, close);
        await AfterMutation();
    }
    private async Task ExportCashAsync()
    {
        var close = SelectedCashClose ?? throw new RenmeVik.Domain.DomainValidationException("Kassenabschluss auswählen.");
        var title = "Kassen-Tagesabschluss"; var subtitle = CompanyName;
        // Single expects exactly one account with the close's AccountId; the timestamp uses the
        // round-trip "O" format.
        var movementsText = $"{close.Date:dd.MM.yyyy} · Konto {Data.Invoices.Accounts.Single(x=>x.Id==close.AccountId).Number} · {close.Actor} · {close.Timestamp:O}\n{close.Reason}\nZählprotokoll: {string.Join("; ", close.Counts.Select(x=>$"{x.Denomination:0.00} EUR × {x.Quantity}"))}\nJournal: {close.JournalHash}";
        // The export holds one row with the expected balance, the counted amount and their
        // difference.
        await ExportTableAsync(new RenmeVik.Application.Reports.ExportTable(title, subtitle, movementsText, ["Buchbestand", "Gezählt", "Differenz"], [[close.Expected, close.Counted, close.Difference]]));
    }
    private async Task SaveMappingAsync()
    {
        if (MappingAccount is not { } account) throw new RenmeVik.Domain.DomainValidationException("Konto wählen.");
        var year = Integer(Year);
        // Takes the latest event per entity among "euer-mapping" events, then the first whose
        // mapping matches this account and year, and reuses its id so a second save replaces that
        // mapping instead of adding another one for the same account and year.
        var existing = Data.Events.Where(x => x.Kind == "euer-mapping").GroupBy(x => x.EntityId).Select(x => x.Last()).FirstOrDefault(x => System.Text.Json.JsonSerializer.Deserialize<EuerMapping>(x.Json) is { } item && item.AccountId == account && item.Year == year);
        await Save(existing?.EntityId ?? Guid.NewGuid(), "euer-mapping", new EuerMapping(account, year, EuerPosition, EuerDescription, Treatment));
    }
    private EuerReport BuildEuer()
    {
        var report = BusinessReports.Euer(Data, Integer(Year), CompanyName);
        // Each report row is read by position: columns 0, 1 and 3 as text, column 2 as an optional
        // date, columns 4 to 6 as amounts.
        Replace(EuerRows, report.Table.Rows.Select(x => new EuerViewRow((string)x[0], (string)x[1], x[2] is DateOnly d ? d : null, (string)x[3], (decimal)x[4], (decimal)x[5], (decimal)x[6])));
        // With no unassigned entries a completion message is shown; otherwise each unassigned
        // entry is listed on its own line.
        EuerStatus = report.Unassigned.Count == 0 ? $"Zuordnungen vollständig · {report.Table.Rows.Count - 1} Zahlungs-/Ergänzungspositionen. Jahresabschlusskorrekturen und Formularzuordnung prüfen." : string.Join("\n", report.Unassigned);
        Changed(nameof(EuerStatus));
        return report;
    }
    /// <summary>
    /// Uses Months as last filled by UpdateFinance, so the export matches the most recent refresh.
    /// </summary>
    private global::RenmeVik.Application.Reports.ExportTable FinanceTable() => new("Finanzübersicht", CompanyName, FinancePeriodLabel + " · OP-Stichtag " + Until + ". Ein-/Auszahlungen aus ausgewählten liquiden Konten, Erträge/Aufwendungen aus Journalkontotypen.", ["Monat", "Einzahlungen", "Auszahlungen", "Erträge", "Aufwendungen", "Ergebnis"], Months.Select(x => new object[] { x.Month, x.Receipts, x.Payments, x.Revenue, x.Expense, x.Result }).ToArray());
    private async Task SaveCsvProfileAsync()
    {
        // The "Tab" choice becomes a real tab character and other delimiters are used as typed; a
        // null csvEditId creates a profile with a new id.
        var profile = new CsvProfile(csvEditId ?? Guid.NewGuid(), CsvName, CsvDelimiter == "Tab" ? "\t" : CsvDelimiter, CsvDateFormat, CsvDecimal, CsvAccount, CsvDateColumn, CsvValueDateColumn, CsvAmountColumn, CsvDebitColumn, CsvCreditColumn, CsvNameColumn, CsvCounterColumn, CsvPurposeColumn, CsvReferenceColumn, CsvCurrencyColumn, CsvEncoding);
        await Save(profile.Id, "csv-profile", profile);
        // Clearing the edit id makes the next save create a new profile.
        csvEditId = null;
    }
    /// <summary>
    /// Invariant integer parsing allows a sign and surrounding whitespace; "12,5" or "" raises the
    /// validation error.
    /// </summary>
    private static int Integer(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw new RenmeVik.Domain.DomainValidationException("Ganze Zahl eingeben.");
    /// <summary>
    /// Commas become dots, so "0,50" and "0.50" both give 0.5; group separators are not allowed, so
    /// "1.234,5" turns into "1.234.5" and fails.
    /// </summary>
    private static decimal Decimal(string value) => decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? n : throw new RenmeVik.Domain.DomainValidationException("Zahl ohne Tausendertrennzeichen eingeben.");
    /// <summary>
    /// German formatting with up to six decimals, no trailing zeros and no group separator: 1234.50
    /// becomes "1234,5".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.######", CultureInfo.GetCultureInfo("de-DE"));
    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted.
    /// </summary>
    private static DateOnly Date(string value) => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new RenmeVik.Domain.DomainValidationException("Datum als JJJJ-MM-TT eingeben.");
    /// <summary>
    /// Clears and refills in place so bindings keep the same collection instance.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> list, IEnumerable<T> values) { list.Clear(); foreach (var item in values) list.Add(item); }
    /// <summary>
    /// Returns null when the dialog is cancelled or closed without confirming.
    /// </summary>
    private static string? SavePath(string title, string filter, string name) { var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = name, OverwritePrompt = true }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    /// <summary>
    /// FileMode.CreateNew requires that no file exists at the path; an existing file makes the open
    /// throw.
    /// </summary>
    private static async Task WriteNew(string path, byte[] bytes){ await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); await stream.WriteAsync(bytes); await stream.FlushAsync(); }
    private static async Task ExportTableAsync(RenmeVik.Application.Reports.ExportTable table)
    {
        var path = SavePath("Auswertung lokal und unverschlüsselt exportieren", "PDF (*.pdf)|*.pdf|Excel (*.xlsx)|*.xlsx|OpenDocument (*.ods)|*.ods|CSV (*.csv)|*.csv", "Auswertung.pdf");
        if (path is null) return;
        // A .pdf extension in any letter case is rendered by BusinessPdf; every other extension
        // goes to LocalTableExportFiles.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) await WriteNew(path, BusinessPdf.Render(table));
        else await new LocalTableExportFiles().SaveAsync(table, path);
    }
    public void RefreshCommands(){ foreach(var command in commands) command.Refresh(); Changed(nameof(HasChanges)); }
    public int FinanceThroughMonth { get => financeThroughMonth; set => Set(ref financeThroughMonth, value); }
    /// <summary>
    /// Builds the choices 1 to 12 labelled "01 · Jan." to "12 · Dez."; UpdateFinance reads the
    /// label at index month − 1.
    /// </summary>
    public IReadOnlyList<BusinessEnumChoice<int>> FinanceMonthChoices { get; } = new[] { "Jan.", "Feb.", "Mär.", "Apr.", "Mai", "Jun.", "Jul.", "Aug.", "Sep.", "Okt.", "Nov.", "Dez." }
        .Select((text, index) => new BusinessEnumChoice<int>(index + 1, $"{index + 1:00} · {text}")).ToArray();
    public ObservableCollection<FinanceMonth> PreviousMonths { get; } = [];
    public FinanceMonth? SelectedFinanceMonth { get => selectedFinanceMonth; set => Set(ref selectedFinanceMonth, value); }
    public string FinancePeriodLabel { get; private set; } = "";
    public string FinanceComparisonText { get; private set; } = "";
    public string FinanceAccountsNote { get; private set; } = "";
    /// <summary>
    /// A change counts as a user edit only when the value actually changed and the view model is
    /// not filling fields.
    /// </summary>
    public bool PaymentQrEnabled { get => paymentQrEnabled; set { if (Set(ref paymentQrEnabled, value) && !filling) { qrEdited = true; Changed(nameof(HasChanges)); } } }
    public string PaymentQrBic { get => paymentQrBic; set { if (Set(ref paymentQrBic, value) && !filling) { qrEdited = true; Changed(nameof(HasChanges)); } } }
    public UiCommand RefreshFinanceCommand { get; private set; } = null!;
    public UiCommand SavePaymentQrCommand { get; private set; } = null!;
    private void InitializeFinance()
    {
        RefreshFinanceCommand = Cmd(RefreshFinanceAsync);
        SavePaymentQrCommand = Cmd(async () =>
        {
            // The BIC is normalized before saving, and clearing qrEdited lets later loads show the
            // stored values again.
            var settings = new PaymentQrSettings(PaymentQrEnabled, PaymentQrRules.NormalizeBic(PaymentQrBic));
            await service.SaveAsync(Data, Data.CompanyId, "payment-qr", settings);
            qrEdited = false;
            await AfterMutation();
        });
    }
    private async Task RefreshFinanceAsync()
    {
        // Reloads the catalog for the company before computing figures.
        var loaded = await service.LoadAsync(company.Id);
        UpdateFinance(loaded);
    }
    private void UpdateFinance(BusinessCatalog source)
    {
        var year = Integer(Year);
        if (year is < 2000 or > 9998)
            throw new DomainValidationException("Finanzübersicht: Jahr zwischen 2000 und 9998 eingeben.");
        var report = BusinessReports.Finance(source, year, Date(Until));
        // The previous year is computed with the same Until cutoff date.
        var previous = BusinessReports.Finance(source, year - 1, Date(Until));
        // The selected month number is kept so the selection can be restored after the list is
        // replaced.
        var selected = SelectedFinanceMonth?.Month;
        if (FinanceThroughMonth is < 1 or > 12)
            throw new DomainValidationException("Finanzübersicht: letzten Vergleichsmonat wählen.");
        Replace(Months, report.Months.Where(m => m.Month <= FinanceThroughMonth));
        Replace(PreviousMonths, previous.Months.Where(m => m.Month <= FinanceThroughMonth));
        // Becomes null when the old month is past the new cutoff month.
        SelectedFinanceMonth = Months.FirstOrDefault(m => m.Month == selected);
        // With FinanceThroughMonth 3 and year Y this reads "Januar bis Mär. Y · gleicher Zeitraum
        // Y-1".
        FinancePeriodLabel = $"Januar bis {FinanceMonthChoices[FinanceThroughMonth - 1].Label} {year} · gleicher Zeitraum {year - 1}";
        var result = Months.Sum(m => m.Result);
        var previousResult = PreviousMonths.Sum(m => m.Result);
        // The change shows an explicit '+' when positive, '-' when negative and plain 0.00 when
        // equal.
        FinanceComparisonText = $"Ergebnis {year}: {result:N2} EUR · {year - 1}: {previousResult:N2} EUR · Veränderung: {result - previousResult:+#,##0.00;-#,##0.00;0.00} EUR";
        FinanceAccountsNote = source.Finance.LiquidAccounts.Count == 0
            ? "Noch keine Bank-/Kassenkonten gewählt. Die Geldbewegungen sind deshalb unvollständig; Kontenzuordnung unten ergänzen."
            : $"Geldbewegungen aus {source.Finance.LiquidAccounts.Count} ausgewählten Bank-/Kassenkonten. Interne Umbuchungen sind herausgerechnet.";
        FinanceSummary = $"Einzahlungen {Months.Sum(x => x.Receipts):N2} EUR · Auszahlungen {Months.Sum(x => x.Payments):N2} EUR\nErträge {Months.Sum(x => x.Revenue):N2} EUR · Aufwendungen {Months.Sum(x => x.Expense):N2} EUR · Ergebnis {result:N2} EUR\nForderungen {report.Receivables:N2} EUR · Verbindlichkeiten {report.Payables:N2} EUR · bis OP-Stichtag {Until} fällig {report.DuePayables:N2} EUR";
        // These properties have plain setters, so change notifications are raised here by hand.
        foreach (var name in new[] { nameof(FinancePeriodLabel), nameof(FinanceComparisonText), nameof(FinanceAccountsNote), nameof(FinanceSummary) }) Changed(name);
    }
    private void LoadPaymentQr()
    {
        // Unsaved QR edits win over stored settings.
        if (qrEdited) return;
        PaymentQrEnabled = Data.PaymentQr.Enabled;
        PaymentQrBic = Data.PaymentQr.Bic;
    }
    private void ResetFinance()
    {
        qrEdited = false;
        // Fields are written directly, with notifications raised by hand, and the cutoff month
        // defaults to today's month.
        financeThroughMonth = DateTime.Today.Month; Changed(nameof(FinanceThroughMonth));
        paymentQrEnabled = false; paymentQrBic = "";
        PreviousMonths.Clear(); SelectedFinanceMonth = null; FinancePeriodLabel = FinanceComparisonText = FinanceAccountsNote = "";
        foreach (var name in new[] { nameof(PaymentQrEnabled), nameof(PaymentQrBic), nameof(FinancePeriodLabel), nameof(FinanceComparisonText), nameof(FinanceAccountsNote) }) Changed(name);
    }

    public string SupplierNumber { get => Get(); set => Put(value); }
    public string SupplierAccountNumber { get => Get(); set => Put(value); }
    public string SupplierName { get => Get(); set => Put(value); }
    public string SupplierStreet { get => Get(); set => Put(value); }
    public string SupplierPostalCode { get => Get(); set => Put(value); }
    public string SupplierCity { get => Get(); set => Put(value); }
    public string SupplierCountry { get => Get(); set => Put(value); }
    public string SupplierVatId { get => Get(); set => Put(value); }
    public string? ImportNotes { get; private set; }
    public void ConfigurePartners(RenmeVik.Application.Partners.PartnerService value) => partnerService = value;
    /// <summary>
    /// Returns draftId only for an incoming document with unsaved changes and an original id.
    /// </summary>
    public Guid? CurrentReceiptDraft => HasChanges && Kind == SalesKind.Incoming && originalId != null ? draftId : null;
    public async Task<bool> OpenReceiptDocumentAsync(Guid id)
    {
        // Stops without changes if the user keeps the pending edits.
        if (!ConfirmDiscard()) return false;
        // Data is reloaded first so the lookup sees current documents.
        await LoadAsync();
        var document = Data.Documents.SingleOrDefault(d => d.Id == id && d.Kind == SalesKind.Incoming)
            ?? throw new DomainValidationException("Gespeicherte Eingangsrechnung fehlt. Stapelstand neu laden.");
        NewDraft();
        SelectedDocument = document;
        // Only drafts are opened for editing; other states are just selected.
        if (document.State == DocumentState.Draft) Edit(document);
        ImportNotes = "Gespeicherte Erfassung geöffnet. Original und vorhandene Angaben prüfen; keine zweite Übernahme.";
        Changed(nameof(ImportNotes));
        BusinessTab = 2;
        return true;
    }
}
