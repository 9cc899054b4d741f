/*
 * Drives the assistance part of the business view model. Its commands save a versioned company
 * profile, run invoice preflight and period-closing checks, record EÜR payment reviews and timing
 * entries, export findings, history and stored XML, and recognize or resolve tax on issued
 * documents. LoadAssistance fills the form and choice lists from Data, and ResetAssistance clears
 * them. ApplyCompany, EditAssurance and Assurance move values between the company profile, a
 * stored InvoiceAssurance and the invoice draft fields. While profileEdited is set, LoadAssistance
 * leaves the company form untouched, preflight adds a blocking finding and ApplyCompany refuses to
 * run. CompleteClosing works only after CheckClosing has stored a preview.
 */
using System.Globalization;
using System.Text.Json;
using RenmeVik.Application.Business;
using RenmeVik.Application.Invoices;
using RenmeVik.Application.Reports;
using RenmeVik.Desktop.Services;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    /// <summary>
    /// Assigns every assistance command; each body runs through Cmd, and a thrown
    /// DomainValidationException carries the German message for the user.
    /// </summary>
    private void InitializeAssistance()
    {
        SaveCompanyProfileCommand = Cmd(async () =>
        {
            // Saving is refused until the user has explicitly confirmed the company and tax
            // classification.
            if (!ProfileReviewed) throw new DomainValidationException("Unternehmensangaben und steuerliche Einordnung ausdrücklich bestätigen.");
            // The version is one above the last entry in CompanyHistory, so an empty history
            // yields 0 and the first saved profile is version 1.
            var version = Data.CompanyHistory.LastOrDefault()?.Version ?? 0;
            // Text fields are trimmed; the IBAN loses every space and is upper-cased, so "de12
            // 3456" is stored as "DE123456".
            var profile = new CompanyProfile(version + 1, Date(CompanyValidFrom), CompanyLegalName.Trim(),
                CompanyStreet.Trim(), CompanyPostalCode.Trim(), CompanyCity.Trim(), AssuranceRules.Country(CompanyCountry), LegalForm,
                CompanySeat.Trim(), CompanyRegisterCourt.Trim(), CompanyRegisterNumber.Trim(), CompanyRepresentatives.Trim(),
                CompanyTaxNumber.Trim(), RenmeVik.Domain.Partners.VatIdentity.Normalize(CompanyVatId), CompanyContact.Trim(),
                CompanyIban.Replace(" ", "").ToUpperInvariant(), CompanyAccountHolder.Trim(), CompanyPaymentTerms.Trim(), VatStatus,
                ProfitMode, CompanyEvidence.Trim());
            await service.SaveAsync(Data, Data.CompanyId, "company-profile", profile);
            // Clearing profileEdited lifts the block in preflight and ApplyCompany and lets
            // LoadAssistance overwrite the form again.
            profileEdited = false; await AfterMutation();
        });
        ApplyCompanyCommand = Cmd(() => { ApplyCompany(); return Task.CompletedTask; });
        CheckInvoiceCommand = Cmd(() =>
        {
            // Unsaved profile edits are added as a blocking finding, because the check receives
            // Data and not the pending form values.
            var findings = InvoicePreflight.Check(Data, Draft()).ToList();
            if (profileEdited) findings.Add(new("Mandant", "Ungespeicherte Unternehmensstammdaten zuerst speichern oder bewusst verwerfen.", true));
            Replace(PreflightFindings, findings);
            // One blocking finding is enough for the "open points" status; otherwise the user is
            // still asked to approve format and content before final issue.
            PreflightStatus = findings.Any(x => x.Blocking) ? "Offene Punkte zuerst bearbeiten." : "Prüfungen bestanden. Endformat und Inhalt vor endgültiger Ausstellung ausdrücklich freigeben.";
            // Jumps to the first business tab at assistance step 1 so the findings are shown.
            Changed(nameof(PreflightStatus)); BusinessTab = 0; AssistanceStep = 1;
            return Task.CompletedTask;
        });
        OpenDocumentsCommand = Cmd(() => { BusinessTab = 2; return Task.CompletedTask; });
        // When no navigate callback is set, this command and the other navigation commands
        // complete without doing anything.
        OpenCompanyCommand = Cmd(() => navigate?.Invoke("companies") ?? Task.CompletedTask);
        OpenTaxesCommand = Cmd(() => navigate?.Invoke("configuration") ?? Task.CompletedTask);
        OpenBankCommand = Cmd(() => navigate?.Invoke("banking") ?? Task.CompletedTask);
        OpenOpCommand = Cmd(() => navigate?.Invoke("invoices") ?? Task.CompletedTask);
        OpenAssetsCommand = Cmd(() => navigate?.Invoke("assets") ?? Task.CompletedTask);
        OpenCashCommand = Cmd(() => { BusinessTab = 6; return Task.CompletedTask; });
        OpenEuerCommand = Cmd(() => { BusinessTab = 7; return Task.CompletedTask; });
        CheckClosingCommand = Cmd(async () =>
        {
            var request = ClosingDraft();
            var report = await service.PreviewClosingAsync(Data.CompanyId, request);
            Replace(ClosingFindings, report.Findings);
            // The preview is kept in closingPreview, and CompleteClosing relies on it.
            RefreshClosingBalances(report); closingPreview = report;
            ClosingStatus = report.CanClose ? "Abstimmung bestanden. Abschluss sperrt den gewählten Zeitraum." : "Offene Punkte bearbeiten und Prüfung erneut berechnen.";
            Changed(nameof(ClosingStatus));
        });
        CompleteClosingCommand = Cmd(async () =>
        {
            // Completion needs a stored preview that allows closing; the request is rebuilt from
            // the current fields, but the fingerprint comes from that preview.
            var report = closingPreview ?? throw new DomainValidationException("Abstimmung für aktuelle Angaben neu berechnen.");
            if (!report.CanClose) throw new DomainValidationException("Offene Abschlusspunkte zuerst bearbeiten.");
            await service.CompleteClosingAsync(Data, ClosingDraft(), report.Fingerprint);
            // The status text is set after AfterMutation, so it reports the finished closing.
            await AfterMutation(); ClosingStatus = "Abschlussnachweis gespeichert; Zeitraum gesperrt.";
            Changed(nameof(ClosingStatus));
        });
        SaveHistoryReviewCommand = Cmd(async () =>
        {
            // A payment journal must be selected.
            var journal = PaymentJournalId ?? throw new DomainValidationException("Zahlungsbuchung wählen.");
            // The newest review for the same journal and year is found by deserializing each
            // candidate event's JSON, and its EntityId is reused so the save targets that entity;
            // with no match a new id is created.
            int year = Integer(Year); var existing = Data.Events.Where(x => x.Kind == "euer-payment-review")
                .LastOrDefault(x => JsonSerializer.Deserialize<EuerPaymentReview>(x.Json) is { } v && v.JournalId == journal && v.Year == year);
            // The journal fingerprint from EuerHistory is stored together with the decision and
            // evidence.
            await Save(existing?.EntityId ?? Guid.NewGuid(), "euer-payment-review", new EuerPaymentReview(
                journal, year, KeepYearEnd, EuerHistory.Fingerprint(Data, journal), HistoryEvidence));
        });
        SaveTimingCommand = Cmd(async () =>
        {
            var journal = PaymentJournalId ?? throw new DomainValidationException("Zahlungsbuchung wählen.");
            // Unlike the review, a timing entry is matched by journal alone and not by year.
            var existing = Data.Events.Where(x => x.Kind == "euer-timing")
                .LastOrDefault(x => JsonSerializer.Deserialize<EuerTiming>(x.Json) is { } v && v.JournalId == journal);
            await Save(existing?.EntityId ?? Guid.NewGuid(), "euer-timing", new EuerTiming(
                journal, Integer(TimingYear), TimingDueDate.Length == 0 ? default : Date(TimingDueDate),
                TimingRecurring, TimingEvidence, TimingActive));
        });
        // Each preflight finding becomes one row, with its Blocking flag written as "Ja" or
        // "Nein".
        ExportPreflightCommand = Cmd(async () => await ExportTableAsync(new ExportTable("Rechnungsprüfung", CompanyName, PreflightStatus,
            ["Bereich", "Prüfpunkt", "Sperre"], PreflightFindings.Select(x => (IReadOnlyList<object?>)[x.Area, x.Message, x.Blocking ? "Ja" : "Nein"]).ToArray())));
        // The subtitle joins the closing status with the chosen period bounds as entered.
        ExportClosingCommand = Cmd(async () => await ExportTableAsync(new ExportTable("Abschlussprüfung", CompanyName, ClosingStatus + " · " + ClosingFrom + " bis " + ClosingUntil,
            ["Bereich", "Prüfpunkt", "Sperre"], ClosingFindings.Select(x => (IReadOnlyList<object?>)[x.Area, x.Message, x.Blocking ? "Ja" : "Nein"]).ToArray())));
        // Exports one row per saved profile version; the subtitle notes that bank and tax details
        // are included.
        ExportCompanyCommand = Cmd(async () => await ExportTableAsync(new ExportTable("Unternehmensstammdaten", CompanyName,
            "Versionierte gespeicherte Stände; enthält Bank-/Steuerangaben.", ["Version", "Gültig ab", "Unternehmen", "Anschrift", "Steuerstatus", "Gewinnermittlung", "Nachweis"],
            Data.CompanyHistory.Select(p => (IReadOnlyList<object?>)[p.Version, p.ValidFrom, p.LegalName, p.Address, p.VatStatus.ToString(), p.ProfitMethod.ToString(), p.Evidence]).ToArray())));
        ExportXmlCommand = Cmd(async () =>
        {
            // Needs a selected issued document that holds stored e-invoice XML.
            var document = SelectedDocument ?? throw new DomainValidationException("Ausgestelltes Dokument wählen.");
            var xml = document.EInvoiceXml ?? throw new DomainValidationException("Dieses Dokument wurde ohne strukturierte XML ausgestellt.");
            var destination = SavePath("Gespeicherte Rechnungs-XML exportieren", "XML (*.xml)|*.xml", "Rechnung.xml");
            // A null destination from the save dialog writes nothing.
            if (destination is not null) await WriteNew(destination, xml);
        });
        RecognizeTaxCommand = Cmd(async () => { var d = SelectedDocument ?? throw new DomainValidationException("Ausgestellte Rechnung wählen."); await service.RecognizeTaxAsync(Data, d.Id); await AfterMutation(); });
        ResolveTaxCommand = Cmd(async () =>
        { var d = SelectedDocument ?? throw new DomainValidationException("Betroffene ausgestellte Rechnung wählen.");
          // Passes whether the tax stays due, the parsed correction date and the evidence text for
          // the selected document.
          await service.ResolveTaxAsync(Data, d.Id, KeepTaxDue, Date(TaxCorrectionDate), TaxCorrectionEvidence); await AfterMutation(); });
        OpenOriginalsCommand = Cmd(() => navigate?.Invoke("documents") ?? Task.CompletedTask);
        PrepareOriginalCommand = Cmd(() =>
        {
            // Needs an archived original; if the user declines to discard the current draft,
            // nothing changes.
            var id = OriginalChoice ?? throw new DomainValidationException("Archivierten Originalbeleg wählen.");
            if (!ConfirmDiscard()) return Task.CompletedTask;
            // Single throws unless exactly one archived document has the id; the new draft is
            // marked incoming and linked to the original through originalId.
            var source = Data.Invoices.Documents.Single(x => x.Id == id); NewDraft(); Kind = SalesKind.Incoming; originalId = id;
            // The notes carry the file name and SHA-256 hash and tell the user which values to
            // enter by hand.
            ImportNotes = $"Original: {source.FileName} · SHA-256 {source.Sha256}. Lieferant, Originalnummer, Datum, Positionen und Originalbeträge ausdrücklich ergänzen.";
            Changed(nameof(ImportNotes)); BusinessTab = 0; AssistanceStep = 2; return Task.CompletedTask;
        });
        ExportClosingReceiptCommand = Cmd(async () =>
        {
            var receipt = SelectedClosingReceipt ?? throw new DomainValidationException("Gespeicherten Abschlussnachweis wählen.");
            await ExportTableAsync(BusinessReports.ClosingReceiptTable(Data, receipt, CompanyName));
        });
    }
    /// <summary>
    /// Copies the profile valid on the document date into the current draft's sender, payment and
    /// tax fields.
    /// </summary>
    private void ApplyCompany()
    {
        // Unsaved profile edits block this, so only a stored profile can reach the draft.
        if (profileEdited) throw new DomainValidationException("Ungespeicherte Unternehmensstammdaten zuerst speichern oder bewusst verwerfen.");
        var profile = Data.ProfileOn(Date(DocumentDate)) ?? throw new DomainValidationException("Gültige Unternehmensstammdaten zuerst speichern.");
        Sender = profile.Sender;
        // Without a non-empty terms template the profile's payment text is copied, with
        // updatingTerms raised around the assignment; with a template only the payment preview is
        // recomputed.
        if (documentTerms is not { Template.Length: > 0 })
        { updatingTerms = true; PaymentText = profile.Payment; updatingTerms = false; }
        else UpdatePaymentPreview();
        // The tax date is the service end, or the service date when no end is given.
        TaxDate = ServiceUntil.Length == 0 ? ServiceDate : ServiceUntil; TaxEvidence = profile.Evidence;
        // For incoming documents input tax is marked non-deductible exactly when the own profile
        // is a small business.
        if (Kind == SalesKind.Incoming)
            NonDeductibleInputTax = profile.VatStatus == CompanyVatStatus.SmallBusiness;
        else if ((Data.ProfileOn(Date(ServiceUntil.Length == 0 ? ServiceDate : ServiceUntil)) ?? profile)
            .VatStatus == CompanyVatStatus.SmallBusiness)
        { Rate = "0"; Category = TaxCategory.Exempt;
          TaxNote = "Steuerbefreiung für Kleinunternehmer gemäß § 19 UStG"; TaxAccount = null; }
    }
    /// <summary>
    /// Two profile versions are recorded: one for the document date, and one chosen by kind
    /// (document date for advance invoices, service end otherwise, as the preflight checks it). Either is 0 when no
    /// profile is valid then.
    /// </summary>
    private InvoiceAssurance Assurance() => new(
        Data.ProfileOn(Date(DocumentDate))?.Version ?? 0, Data.Tax?.Version ?? 0, Output, RecipientConsent, DomesticB2B,
        PriorTurnover.Length == 0 ? null : Decimal(PriorTurnover), TaxDate.Length == 0 ? default : Date(TaxDate), TaxEvidence, DeferredTaxAccount,
        RecipientChecked, OriginalChecked, AccountsChecked, FormatEvidence, null, ExemptSection4No8To29,
        ReceivedOn.Length == 0 ? null : Date(ReceivedOn),
        Data.ProfileOn(Kind is SalesKind.Advance
            ? Date(DocumentDate) : Date(ServiceUntil.Length == 0 ? ServiceDate : ServiceUntil))?.Version ?? 0,
        NonDeductibleInputTax);
    /// <summary>
    /// Refreshes the company form, choice lists, closing receipts and closing defaults from Data.
    /// </summary>
    private void LoadAssistance()
    {
        var latest = Data.CompanyHistory.LastOrDefault();
        // Without pending edits the form takes the last history entry, which is the last in list
        // order and not chosen by date.
        if (latest is not null && !profileEdited)
        {
            CompanyValidFrom = latest.ValidFrom.ToString("yyyy-MM-dd"); CompanyLegalName = latest.LegalName;
            CompanyStreet = latest.Street; CompanyPostalCode = latest.PostalCode; CompanyCity = latest.City; CompanyCountry = latest.Country;
            LegalForm = latest.LegalForm; CompanySeat = latest.Seat; CompanyRegisterCourt = latest.RegisterCourt;
            CompanyRegisterNumber = latest.RegisterNumber; CompanyRepresentatives = latest.Representatives;
            CompanyTaxNumber = latest.TaxNumber;
            CompanyVatId = latest.VatId ?? "";
            CompanyContact = latest.Contact; CompanyIban = latest.Iban; CompanyAccountHolder = latest.AccountHolder;
            CompanyPaymentTerms = latest.PaymentTerms; VatStatus = latest.VatStatus; ProfitMode = latest.ProfitMethod; CompanyEvidence = latest.Evidence;
        }
        else if (!profileEdited)
        {
            // With no saved profile, only empty fields get defaults: 1 January of the current year
            // and country "DE".
            if (CompanyValidFrom.Length == 0) CompanyValidFrom = $"{DateTime.Today.Year}-01-01";
            if (CompanyCountry.Length == 0) CompanyCountry = "DE";
        }
        // Offers only posted journals with at least one line on a liquid account.
        Replace(PaymentChoices, Data.Invoices.Journal.Where(j => j.Journal.Posted && j.Journal.Lines.Any(l => Data.Finance.LiquidAccounts.Contains(l.AccountId)))
            .Select(j => new BusinessChoice(j.Journal.Id, j.Label)));
        // Each label shows the file name and the first 12 characters of the hash.
        Replace(OriginalChoices, Data.Invoices.Documents.Select(x => new BusinessChoice(x.Id, x.FileName + " · " + x.Sha256[..12])));
        // Receipts are listed by period end, newest first.
        Replace(ClosingReceipts, Data.Latest<ClosingReceipt>("closing").OrderByDescending(x => x.Request.Until));
        SelectedClosingReceipt = null; Changed(nameof(SelectedClosingReceipt));
        // The default period is the previous calendar month: on any day in March, the first of
        // March minus one day gives the end of February, and the start is the first of February;
        // in January this falls back to December of the previous year.
        if (ClosingFrom.Length == 0)
        { var last = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
          ClosingFrom = new DateOnly(last.Year, last.Month, 1).ToString("yyyy-MM-dd"); ClosingUntil = last.ToString("yyyy-MM-dd"); }
        if (TimingYear.Length == 0) TimingYear = Year;
        if (TaxCorrectionDate.Length == 0) TaxCorrectionDate = DateTime.Today.ToString("yyyy-MM-dd");
        // Balance rows are created only when the list is empty, one per liquid account with actual
        // amount 0; Single throws unless exactly one account matches each id.
        if (ClosingBalances.Count == 0) foreach (var id in Data.Finance.LiquidAccounts)
        { var a = Data.Invoices.Accounts.Single(x => x.Id == id); ClosingBalances.Add(new(id, a.Number + " · " + a.Name, 0, Touch)); }
        Changed(nameof(SetupSummary));
    }
    private void ResetAssistance()
    {
        // Drops the closing preview, so CompleteClosing requires a fresh check.
        profileEdited = false; closingPreview = null; ClosingBalances.Clear(); PaymentChoices.Clear(); OriginalChoices.Clear(); ClosingReceipts.Clear(); SelectedClosingReceipt = null; Changed(nameof(SelectedClosingReceipt));
        // Restores defaults: sole trader, regular VAT status, EÜR and ZUGFeRD output.
        PreflightFindings.Clear(); ClosingFindings.Clear(); LegalForm = CompanyLegalForm.SoleTrader; VatStatus = CompanyVatStatus.Regular; ProfitMode = ProfitMethod.Euer; Output = InvoiceOutput.Zugferd;
        DomesticB2B = true; KeepYearEnd = true; TimingActive = true; ProfileReviewed = false; KeepTaxDue = true;
        foreach (var property in new[] { nameof(PreflightStatus), nameof(ClosingStatus), nameof(SetupSummary) }) Changed(property);
    }
    /// <summary>
    /// Loads a stored assurance into the draft fields; a null assurance gives the defaults after
    /// each ??.
    /// </summary>
    private void EditAssurance(InvoiceAssurance? a)
    {
        NonDeductibleInputTax = a?.NonDeductibleInputTax ?? false;
        Output = a?.Output ?? InvoiceOutput.Zugferd; RecipientConsent = a?.RecipientConsent ?? false; DomesticB2B = a?.DomesticB2B ?? true;
        // Prior turnover is formatted with the de-DE culture and left empty when none is stored.
        PriorTurnover = a?.PreviousYearTurnover?.ToString(CultureInfo.GetCultureInfo("de-DE")) ?? "";
        // Without an assurance the tax date falls back to the service end, or to the service date.
        TaxDate = a?.TaxDate.ToString("yyyy-MM-dd") ?? (ServiceUntil.Length == 0 ? ServiceDate : ServiceUntil);
        TaxEvidence = a?.TaxEvidence ?? ""; DeferredTaxAccount = a?.DeferredTaxAccount;
        FormatEvidence = a?.FormatEvidence ?? ""; ExemptSection4No8To29 = a?.ExemptSection4No8To29 ?? false;
        ReceivedOn = a?.ReceivedOn?.ToString("yyyy-MM-dd") ?? "";
        // The three checks start ticked only for drafts not built from an archived original, so an
        // original needs explicit confirmation of each.
        RecipientChecked = originalId is null; OriginalChecked = originalId is null; AccountsChecked = originalId is null;
    }
    /// <summary>
    /// Balances with an empty actual amount are left out; the others are parsed with Decimal
    /// together with their evidence.
    /// </summary>
    private ClosingRequest ClosingDraft() => new(Date(ClosingFrom), Date(ClosingUntil), ClosingWholeYear,
        ClosingBalances.Where(x => x.Actual.Length > 0).Select(x => new ClosingBalance(x.Id, Decimal(x.Actual), x.Evidence)).ToArray(),
        CompletenessChecked, TaxChecked, EuerChecked, AssetsChecked, BackupChecked, ClosingEvidence);
}
