/*
 * Fills the business editor with an incoming-invoice draft from either a recognized scanned
 * receipt or an imported e-invoice, and can turn the draft's supplier fields into a supplier
 * partner with a personal account. Both loaders ask before discarding unsaved edits, reload the
 * data, start a new draft and record the original document id. They copy the read values, propose
 * a supplier only when exactly one active supplier matches, and reset the review checkboxes at
 * assistance step 2. Supplier creation requires such an incoming draft first, then reloads the
 * data and selects the resulting partner.
 */
using System.Text.Json;
using RenmeVik.Domain;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Configuration;
using RenmeVik.Domain.Documents;
using RenmeVik.Domain.Partners;
using BusinessCatalog = RenmeVik.Application.Business.BusinessCatalog;
using BusinessService = RenmeVik.Application.Business.BusinessService;
namespace RenmeVik.Desktop.ViewModels;

public sealed partial class BusinessViewModel : ObservableObject
{
    /// <summary>
    /// Returns false only when the user declines to discard edits. It throws when the receipt
    /// belongs to another company or when a non-cancelled document already references the same
    /// original.
    /// </summary>
    public async Task<bool> LoadReceiptAsync(RenmeVik.Application.Documents.RecognizedReceipt receipt)
    {
        if (company?.Id != receipt.CompanyId) throw new DomainValidationException("Beleg gehört nicht zum gewählten Mandanten.");
        if (!ConfirmDiscard()) return false;
        // The data is reloaded before the duplicate check so the check sees the current stored
        // documents, not a stale copy.
        await LoadAsync();
        if (Data.Documents.Any(d => d.OriginalDocumentId == receipt.DocumentId && d.State != DocumentState.Cancelled)) throw new DomainValidationException("Für dieses Original besteht bereits eine gespeicherte Erfassung. Stapelstand neu laden und vorhandenen Entwurf / Rechnung öffnen.");
        NewDraft();
        Kind = SalesKind.Incoming;originalId=receipt.DocumentId;var r=receipt.Reading;Number=r.Value("number");DocumentDate=r.Value("date");DueDate=r.Value("due");ServiceDate=r.Value("from");ServiceUntil=r.Value("until");CustomerOrderNumber=r.Value("order");PostingDate="";
        // Matching is exact after trimming and ignores case, and an empty supplier name matches
        // nothing. For example, two active suppliers both named "Muster GmbH" give two matches, so
        // no partner is proposed.
        var supplierName=r.Value("supplier").Trim();var matches=Data.Invoices.Partners.Partners.Where(p=>p.IsActive&&p.Role==PartnerRole.Supplier&&supplierName.Length>0&&string.Equals(p.Profile.Name.Trim(),supplierName,StringComparison.OrdinalIgnoreCase)).ToArray();
        PartnerId=matches.Length==1?matches[0].Id:null;
        SupplierName=r.Value("supplier");SupplierStreet="";SupplierPostalCode="";SupplierCity="";SupplierCountry="";SupplierVatId="";SupplierNumber="";SupplierAccountNumber="";
        // Net and tax are copied only when the reading reports that the amounts agree; otherwise
        // both stay blank, and so does Price. No line item is created.
        Description="Belegerfassung: "+receipt.FileName;PaymentText="";Review="";Category=TaxCategory.InputVat;LineDescription="Originalbeträge prüfen und Position erfassen";Quantity="1";Unit="Stück";OriginalNet=r.AmountsAgree?r.Value("net"):"";OriginalTax=r.AmountsAgree?r.Value("tax"):"";Price=OriginalNet;Rate="";TaxNote="";LineAccount=null;TaxAccount=null;SelectedArticle=null;
        // The notes list the read totals, the status of each field, an advice matching the count
        // of supplier matches, and the totals status. The change for ImportNotes is raised
        // explicitly before Touch marks the draft as edited.
        ImportNotes=$"Lokale Lesehilfe aus {receipt.FileName}. SHA-256: {receipt.Sha256}.\nNetto: {r.Value("net")} · Steuer: {r.Value("tax")} · Brutto: {r.Value("gross")}. Währung, Summen und einzelne Steuersätze am Original kontrollieren. Keine Position automatisch angelegt. Fehlende Daten ergänzen; Lieferant ausdrücklich wählen oder anlegen.\n"+string.Join("\n",r.Fields.Select(f=>f.Label+": "+f.Status));ImportNotes+="\n"+(matches.Length==1?"Ein vorhandener aktiver Lieferant mit genau passendem Namen wurde vorgeschlagen; am Original ausdrücklich prüfen.":matches.Length>1?"Mehrere aktive Lieferanten mit diesem Namen: Lieferant ausdrücklich auswählen.":"Kein eindeutiger vorhandener Lieferant: Stammdaten ausdrücklich auswählen oder nach Prüfung anlegen.");ImportNotes+="\n"+r.TotalsStatus;Changed(nameof(ImportNotes));Touch();BusinessTab=0;AssistanceStep=2;OriginalChecked=false;AccountsChecked=false;RecipientChecked=false;return true;
    }
    public async Task LoadImportedAsync(RenmeVik.Application.EInvoices.EInvoiceDetail detail)
    {
        if (!ConfirmDiscard()) return;
        // The assessment comes from the last history entry, so an empty history makes Last throw
        // before anything is changed.
        var r = RenmeVik.Infrastructure.Business.EInvoiceDraftReader.Read(detail.History.Last().Assessment);
        await LoadAsync();NewDraft();Kind=SalesKind.Incoming;originalId=detail.Info.DocumentId;PostingDate=DateTime.Today.ToString("yyyy-MM-dd");Number=r.Number;
        // A supplier matches when its VAT id equals the read one (if one was read) or when its
        // untrimmed name matches ignoring case, so either criterion alone is enough.
        DocumentDate=r.Date.ToString("yyyy-MM-dd");ServiceDate=DocumentDate;DueDate=r.DueDate.ToString("yyyy-MM-dd");ServiceDate=r.ServiceDate?.ToString("yyyy-MM-dd")??DocumentDate;ServiceUntil=r.ServiceUntil?.ToString("yyyy-MM-dd")??"";CustomerOrderNumber=r.CustomerOrderNumber;PaymentText="";Description="Übernahme E-Rechnung "+r.Number;Review="";Category=TaxCategory.InputVat;Replace(Lines,r.Lines);SupplierName=r.Supplier.Name;SupplierStreet=r.Supplier.Street;SupplierPostalCode=r.Supplier.PostalCode;SupplierCity=r.Supplier.City;SupplierCountry=r.Supplier.Country;SupplierVatId=r.Supplier.VatId??"";var matches=Data.Invoices.Partners.Partners.Where(x=>x.Role==PartnerRole.Supplier&&x.IsActive&&(r.Supplier.VatId!=null&&x.Profile.VatId==r.Supplier.VatId||string.Equals(x.Profile.Name,r.Supplier.Name,StringComparison.OrdinalIgnoreCase))).ToArray();PartnerId=matches.Length==1?matches[0].Id:null;
        ImportNotes=$"{r.Notes}\nOriginal-Empfänger: {detail.Info.Buyer}. Abgleich mit Mandant {CompanyName}.";Changed(nameof(ImportNotes));Touch();BusinessTab=0;AssistanceStep=2;OriginalChecked=false;AccountsChecked=false;RecipientChecked=false;
    }
    private async Task CreateSupplierAsync()
    {
        // Supplier creation is allowed only while an incoming draft taken from an original is
        // open.
        if (partnerService == null || Kind != SalesKind.Incoming || originalId == null) throw new DomainValidationException("Zuerst einen Originalbeleg als Eingangsrechnungsentwurf übernehmen und Lieferantendaten prüfen.");
        var p = new PartnerProfile(SupplierName, "", SupplierStreet, SupplierPostalCode, SupplierCity, SupplierCountry, "", "", SupplierVatId);
        // SingleOrDefault throws if several suppliers share the entered number.
        var existing = Data.Invoices.Partners.Partners.SingleOrDefault(x => x.Number == SupplierNumber && x.Role == PartnerRole.Supplier);
        // A supplier that reuses the entered number but whose profile differs from the one built
        // from the form is rejected rather than overwritten.
        if (existing != null && existing.Profile != p) throw new DomainValidationException("Lieferantennummer ist mit anderen Stammdaten vergeben. Vorhandenen Lieferanten auswählen oder andere Nummer verwenden.");
        var id = existing?.Id ?? await partnerService.CreateAsync(company!.Id, SupplierNumber, PartnerRole.Supplier, p);
        var catalog = await partnerService.LoadAsync(company!.Id);
        // A personal account is created only if the partner has none, using the partner version
        // from the freshly loaded catalog.
        if (!catalog.PersonalAccounts.Any(x => x.PartnerId == id))
            await partnerService.CreateAccountAsync(company.Id, id, catalog.Partners.Single(x => x.Id == id).Version, SupplierAccountNumber, SupplierName);
        // The partner choices are rebuilt from the reloaded active partners before PartnerId is
        // set, so the new supplier can be selected.
        data = await service.LoadAsync(company!.Id);Replace(Partners, Data.Invoices.Partners.Partners.Where(x => x.IsActive).Select(x => new BusinessChoice(x.Id, $"{x.Number} · {x.Profile.Name} · {x.Role}")));PartnerId = id;
    }
}
