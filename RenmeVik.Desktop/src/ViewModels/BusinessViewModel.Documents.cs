/*
 * Moves sales documents and articles between the editor fields and the business service. LoadAsync
 * refills the view lists from the saved company data and keeps the current selections and ids.
 * Every write goes through Save, IssueAsync or SaveArticleAsync and ends in AfterMutation, which
 * reloads and then decides whether the open draft still differs from its stored copy. NewDraft and
 * Edit fill the editor fields while the filling flag is set. Draft and Line turn those fields back
 * into domain records and throw DomainValidationException on bad input.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using RenmeVik.Application.Business;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Business;
using Microsoft.Win32;

namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    /// <summary>
    /// Returns at once unless both a service and a company are set. Selections are remembered by id
    /// rather than by object, so after the lists are refilled each one is looked up again among the
    /// new items and becomes null if its item is gone.
    /// </summary>
    public async Task LoadAsync()
    {
        if (service is null || company is null) return;
        // The ids entries are copied before the reload so they can be written back and announced
        // again once the lists have been replaced.
        var keptIds = ids.ToArray();
        var chosenDocument = SelectedDocument?.Id; var chosenArticle = SelectedArticle?.Id; var chosenBooking = SelectedBookingTemplate?.Id;
        var chosenRecurring = SelectedRecurring?.Id; var chosenClose = SelectedCashClose?.Id; var chosenProfile = SelectedCsvProfile?.Id;
        // filling stays true while lists, selections, finance, assistance and comfort data are
        // refilled, and is cleared only after all of them.
        data = await service.LoadAsync(company.Id); filling = true;
        Replace(Documents, Data.Documents.OrderByDescending(x => x.Date));
        Replace(Articles, Data.Articles.OrderBy(x => x.Number));
        Replace(Accounts, Data.Invoices.Accounts.Where(x => x.IsActive).Select(x => new BusinessChoice(x.Id, $"{x.Number} · {x.Name}")));
        // Statement partners include inactive partners, marked by a suffix, while the partner list
        // below offers only active ones together with their role.
        Replace(StatementPartners, Data.Invoices.Partners.Partners.Select(x => new BusinessChoice(x.Id, $"{x.Number} · {x.Profile.Name}" + (x.IsActive ? "" : " (inaktiv)"))));
        Replace(Partners, Data.Invoices.Partners.Partners.Where(x => x.IsActive).Select(x => new BusinessChoice(x.Id, $"{x.Number} · {x.Profile.Name} · {x.Role}")));
        // Only active asset accounts that are not a partner's personal account get a flag row.
        // Each row starts with its current membership in the liquid and cash account sets and is
        // given Touch as its callback.
        Replace(AccountFlags, Data.Invoices.Accounts.Where(x => x.IsActive && x.Type == AccountType.Asset && !Data.Invoices.Partners.PersonalAccounts.Any(p => p.AccountId == x.Id))
            .Select(x => new AccountFlag(x.Id, $"{x.Number} · {x.Name}", Data.Finance.LiquidAccounts.Contains(x.Id), Data.Finance.CashAccounts.Contains(x.Id), Touch)));
        Replace(BookingTemplates, Data.BookingTemplates); Replace(Recurring, Data.Recurring);
        Replace(CashCloses, Data.Latest<CashClose>("cash-close").OrderByDescending(x => x.Date));
        Replace(CsvProfiles, Data.Latest<CsvProfile>("csv-profile"));
        // Each mapping row looks up its account by AccountId for the number and name. Any
        // treatment other than receipt or expense gets the result-neutral label.
        Replace(Mappings, Data.Latest<EuerMapping>("euer-mapping").Select(m => new EuerMappingRow(Data.Invoices.Accounts.Single(a => a.Id == m.AccountId).Number + " · " + Data.Invoices.Accounts.Single(a => a.Id == m.AccountId).Name, m.Year, m.Position, m.Description, m.Treatment switch { EuerTreatment.Receipt => "Betriebseinnahme", EuerTreatment.Expense => "Betriebsausgabe", _ => "Ergebnisneutral" })));
        // Only issued advance invoices are offered for deduction.
        Replace(AdvanceChoices, Data.Documents.Where(x => x.Kind == SalesKind.Advance && x.State == DocumentState.Issued).Select(x => new BusinessChoice(x.Id, $"{x.Number} · {x.Gross:N2} EUR")));
        foreach (var id in keptIds) { ids[id.Key] = id.Value; Changed(id.Key); }
        SelectedDocument = Documents.FirstOrDefault(x => x.Id == chosenDocument); SelectedArticle = Articles.FirstOrDefault(x => x.Id == chosenArticle); SelectedBookingTemplate = BookingTemplates.FirstOrDefault(x => x.Id == chosenBooking);
        SelectedRecurring = Recurring.FirstOrDefault(x => x.Id == chosenRecurring); SelectedCashClose = CashCloses.FirstOrDefault(x => x.Id == chosenClose); SelectedCsvProfile = CsvProfiles.FirstOrDefault(x => x.Id == chosenProfile);
        foreach (var name in new[] { nameof(SelectedArticle), nameof(SelectedRecurring), nameof(SelectedCashClose), nameof(SelectedCsvProfile) }) Changed(name);
        UpdateFinance(Data);
        LoadPaymentQr();
        Status = "Aktueller gespeicherter Mandantenstand. Datumseingaben: JJJJ-MM-TT. Ausgaben sind unverschlüsselt.";
        LoadAssistance(); LoadComfort();
        filling = false;
        // Terms are suggested only for an untouched editor, meaning no stored terms, automatic
        // mode on, no lines and empty payment text, so a reload never overwrites terms the user
        // has typed.
        if (documentTerms is null && automaticTerms && Lines.Count == 0 && PaymentText.Length == 0) SuggestPaymentTerms();
        // After a reload the draft counts as changed only while profile edits are pending, and
        // every review flag is cleared so each approval has to be given again for the refreshed
        // data.
        dirty = profileEdited; reviewed = false; bookingReviewed = false; cashReviewed = false; cancellationReviewed = false;
        Changed(nameof(BookingReviewed)); Changed(nameof(CashReviewed)); Changed(nameof(CancellationReviewed)); Changed(nameof(FinanceSummary)); Changed(nameof(Status)); Changed(nameof(HasChanges)); Changed(nameof(Reviewed)); RefreshCommands();
    }

    private async Task AfterMutation()
    {
        // dirty is read before LoadAsync because LoadAsync resets it to profileEdited.
        var pending = dirty;
        await LoadAsync();
        if (pending)
        {
            // Changes are judged by comparing the JSON of the rebuilt draft with the stored
            // document that has the same id. After saving the draft itself both texts match and
            // dirty drops to false. After saving an article while the draft was never stored, no
            // record is found and dirty stays true. A draft that no longer builds stays dirty.
            try { var saved = Data.Documents.SingleOrDefault(x => x.Id == draftId); dirty = saved is null || JsonSerializer.Serialize(Draft()) != JsonSerializer.Serialize(saved); }
            catch (DomainValidationException) { dirty = true; }
        }
        // Pending profile edits always keep the view marked as changed.
        dirty |= profileEdited;
        reviewed = false; Changed(nameof(HasChanges)); Changed(nameof(Reviewed));
        await synchronize();
    }

    /// <summary>
    /// Requires a service. Every generic save reloads and rechecks the draft through AfterMutation.
    /// </summary>
    private async Task Save<T>(Guid id, string type, T value) { await service!.SaveAsync(Data, id, type, value); await AfterMutation(); }

    /// <summary>
    /// Starts an empty draft under a fresh id, so the next save creates a new record instead of
    /// overwriting the one that was being edited. Document and service date are today and the due
    /// date is 14 days later, all in yyyy-MM-dd. Terms are suggested only after filling is cleared.
    /// </summary>
    private void NewDraft()
    {
        filling = true;
        documentTerms = null; automaticTerms = true;
        DocumentTitle = ""; PublicNote = ""; AlternateRecipient = ""; ServiceUntil = ""; CustomerOrderNumber = "";
        DocumentDate = DateTime.Today.ToString("yyyy-MM-dd"); ServiceDate = DocumentDate; DueDate = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"); PaymentText = ""; draftId = Guid.NewGuid(); sourceId = null; originalId = null; Lines.Clear(); Number = ""; Description = ""; Review = ""; PostingDate = ""; AdvanceNumbers = ""; OriginalNet = ""; OriginalTax = "";
        EditAssurance(null);
        filling = false;
        SuggestPaymentTerms();
        dirty = profileEdited; reviewed = false; Changed(nameof(HasChanges)); Changed(nameof(DraftTotals)); Changed(nameof(Reviewed));
    }

    /// <summary>
    /// Copies every field from the stored document and turns automatic terms off, so the document's
    /// own terms are kept. Advance ids are shown again as semicolon-joined numbers, and each id
    /// must exist in the loaded documents. dirty is false because the fields now match the stored
    /// record.
    /// </summary>
    private void Edit(SalesDocument d)
    {
        filling = true;
        draftId = d.Id; sourceId = d.SourceId; originalId = d.OriginalDocumentId; Kind = d.Kind; Number = d.Number; PartnerId = d.PartnerId; DocumentDate = d.Date.ToString("yyyy-MM-dd");
        PostingDate = d.PostingDate?.ToString("yyyy-MM-dd") ?? ""; DueDate = d.DueDate.ToString("yyyy-MM-dd"); ServiceDate = d.ServiceDate.ToString("yyyy-MM-dd"); Description = d.Description; Sender = d.Sender; PaymentText = d.PaymentText; CustomerOrderNumber = d.CustomerOrderNumber; ServiceUntil = d.ServiceUntil?.ToString("yyyy-MM-dd") ?? ""; documentTerms = d.Terms; automaticTerms = false; Review = d.ReviewNote; DocumentTitle = d.Title; PublicNote = d.PublicNote; AlternateRecipient = d.AlternateRecipient;
        Replace(Lines, d.Lines);
        AdvanceNumbers = string.Join(";", (d.Advances ?? []).Select(id => Data.Documents.Single(x => x.Id == id).Number));
        EditAssurance(d.Assurance);
        filling = false; dirty = false; reviewed = false; Changed(nameof(HasChanges)); Changed(nameof(DraftTotals)); Changed(nameof(Reviewed));
    }

    /// <summary>
    /// Builds one line from the line editor fields. A missing line account becomes Guid.Empty, and
    /// the selected article, if any, is linked by its id.
    /// </summary>
    private SalesLine Line()
    {
        // The rate is entered as a percentage and stored in basis points, and the cast truncates.
        // 19 becomes 1900, 7.5 becomes 750, 19.999 becomes 1999. Original net and tax are only
        // taken for incoming invoices, and only when filled in.
        var line = new SalesLine(LineDescription, Decimal(Quantity), Unit, Decimal(Price), (int)(Decimal(Rate) * 100), Category, TaxNote, LineAccount ?? Guid.Empty, TaxAccount, SelectedArticle?.Id, Kind == SalesKind.Incoming && OriginalNet.Length > 0 ? Decimal(OriginalNet) : null, Kind == SalesKind.Incoming && OriginalTax.Length > 0 ? Decimal(OriginalTax) : null);
        BusinessRules.ValidateLine(line, Kind == SalesKind.Incoming, NonDeductibleInputTax);
        return line;
    }

    private SalesDocument Draft()
    {
        // The partner must exist in the loaded partner list, and its version is recorded on the
        // draft along with its id.
        var partner = Data.Invoices.Partners.Partners.SingleOrDefault(x => x.Id == PartnerId) ?? throw new DomainValidationException("Partner auswählen.");
        var advances = new List<Guid>();
        // Advance numbers are split on semicolons, trimmed and stripped of empty parts, so " A-1;
        // ;A-2" yields A-1 and A-2. Each one must match exactly one advance document.
        foreach (var number in AdvanceNumbers.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            advances.Add((Data.Documents.SingleOrDefault(x => x.Number == number && x.Kind == SalesKind.Advance) ?? throw new DomainValidationException("Abschlagsnummer wurde nicht gefunden.")).Id);
        // Only incoming invoices keep a typed number. Other kinds carry an empty one.
        return new SalesDocument(draftId, Kind, DocumentState.Draft, Kind == SalesKind.Incoming ? Number : "", partner.Id, partner.Version, Date(DocumentDate), Date(DueDate), Date(ServiceDate), Description, Sender, PaymentText, Review, Lines.ToArray(), sourceId, advances, originalId, Assurance: Assurance(),
            PostingDate: PostingDate.Length > 0 ? Date(PostingDate) : null, Terms: documentTerms, ServiceUntil: ServiceUntil.Length > 0 ? Date(ServiceUntil) : null, CustomerOrderNumber: CustomerOrderNumber.Trim(), Title: DocumentTitle.Trim(), PublicNote: PublicNote.Trim(), AlternateRecipient: AlternateRecipient.Trim());
    }

    /// <summary>
    /// Order matters here. Profile edits must be saved first, the review flag must be set, and the
    /// draft must pass preflight before it is stored.
    /// </summary>
    private async Task IssueAsync()
    {
        if (profileEdited) throw new DomainValidationException("Ungespeicherte Unternehmensstammdaten zuerst speichern oder bewusst verwerfen; keine Ausstellung mit abweichenden sichtbaren Angaben.");
        if (!Reviewed) throw new DomainValidationException("Inhalt, Absender/Steuerangaben, Empfänger und Kontierung prüfen und Freigabe aktivieren.");
        var draft = Draft();
        InvoicePreflight.Require(Data, draft);
        await service!.SaveAsync(Data, draft.Id, "document", draft);
        // Reloading after the save means the data handed to IssueAsync contains the draft that was
        // just stored.
        data = await service.LoadAsync(company!.Id);
        var issued = await service.IssueAsync(Data, draft.Id, reviewed: true);
        await AfterMutation();
        // The issued document is selected in the refreshed list, and the editor then starts a new
        // draft.
        SelectedDocument = Documents.Single(x => x.Id == issued.Id);
        NewDraft();
    }

    /// <summary>
    /// Issued exports write the stored PDF bytes unchanged. Draft exports render fresh from the
    /// current fields after the payment preview is updated and the document is validated.
    /// </summary>
    private async Task ExportDocumentAsync(bool issued)
    {
        byte[] pdf;
        SalesDocument document;
        if (issued)
        {
            document = SelectedDocument ?? throw new DomainValidationException("Ausgestelltes Dokument auswählen.");
            pdf = document.Pdf ?? throw new DomainValidationException("Dokument wurde noch nicht ausgestellt.");
        }
        else
        {
            UpdatePaymentPreview();
            document = Draft();
            BusinessRules.ValidateDocument(document);
            var partner = Data.Invoices.Partners.Partners.Single(x => x.Id == document.PartnerId);
            // The recipient is the alternate recipient when one is given, otherwise the partner's
            // name, street and postal code with city on separate lines. Referenced advance
            // documents are passed along for rendering.
            pdf = BusinessPdf.RenderDocument(document with { Recipient = document.AlternateRecipient.Length > 0 ? document.AlternateRecipient : $"{partner.Profile.Name}\n{partner.Profile.Street}\n{partner.Profile.PostalCode} {partner.Profile.City}" }, Data.Documents.Where(x => (document.Advances ?? []).Contains(x.Id)).ToArray());
        }
        var path = SavePath(issued ? "Gespeichertes Dokument exportieren" : "Entwurf zur Prüfung ausgeben", "PDF (*.pdf)|*.pdf", DocumentConvenienceRules.PdfFileName(document, !issued));
        // A cancelled file dialog returns null and nothing is written.
        if (path is not null) await WriteNew(path, pdf);
    }

    /// <summary>
    /// An article stores a line template with a fixed quantity of 1, validated as an outgoing line.
    /// An existing edit id is reused so the article is updated; otherwise a new id creates a new
    /// one.
    /// </summary>
    private async Task SaveArticleAsync()
    {
        var line = new SalesLine(LineDescription, 1m, Unit, Decimal(Price), (int)(Decimal(Rate) * 100), Category, TaxNote, LineAccount ?? Guid.Empty, TaxAccount);
        BusinessRules.ValidateLine(line, incoming: false);
        var article = new Article(articleEditId ?? Guid.NewGuid(), ArticleNumber, line.Description, line.Unit, line.Price, line.RateBasisPoints, line.Category, line.TaxNote, line.AccountId, line.TaxAccountId, SupplierId, PurchasePrice.Length > 0 ? Decimal(PurchasePrice) : null,
            Code: ArticleCode.Trim(), SupplierArticleNumber: SupplierArticleNumber.Trim());
        await Save(article.Id, "article", article);
        // Clearing the edit id makes the next article save create a new article.
        articleEditId = null;
    }
}
