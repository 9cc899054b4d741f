/*
 * Checks local e-invoice files and archives or rechecks them. Inspection reads the file, allows
 * only XML or PDF, runs the processor and requires the report's input hash to equal the hash of
 * the read content. Archiving rebuilds the original from the inspected bytes and stores it only if
 * that hash still matches. Revalidation re-reads an archived original, confirms it belongs to the
 * company and stores a new report under the given version.
 */
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Documents;
using RenmeVik.Domain.EInvoices;
namespace RenmeVik.Application.EInvoices;

public sealed record EInvoiceArchiveResult(Guid DocumentId,bool AlreadyExists);
public sealed class EInvoiceService
{private IEInvoiceStore store;private IEInvoiceProcessor processor;private IDocumentStore documents;private IDocumentFiles files;private readonly TimeProvider time;

 /// <summary>
 /// Injecting a TimeProvider fixes the timestamps given to OriginalDocument.Create; without one,
 /// system time is used.
 /// </summary>
 public EInvoiceService(IEInvoiceStore store,IEInvoiceProcessor processor,IDocumentStore documents,IDocumentFiles files,TimeProvider? clock=null)
 {this.store=store;this.processor=processor;this.documents=documents;this.files=files;time=clock??TimeProvider.System;}

 public Task<IReadOnlyList<EInvoiceInfo>> LoadAsync(Guid company,CancellationToken ct=default)
 {Require(company);return store.LoadAsync(company,ct);}
 public Task<EInvoiceDetail> ReadAsync(Guid company,Guid document,CancellationToken ct=default)
 {Require(company,document);return store.ReadAsync(company,document,ct);}

 public async Task<EInvoiceInspection> InspectFileAsync(Guid company,string path,CancellationToken ct=default)
 {Require(company);var input=await files.ReadAsync(path,ct);var original=OriginalDocument.Create(Guid.NewGuid(),company,input.FileName,input.Content,time.GetUtcNow());
 // The media type is checked before the processor runs, so other file kinds never reach it.
 if(original.MediaType is not("application/xml" or "application/pdf"))throw new DomainValidationException("E-Rechnung als lokale XML- oder PDF-Datei auswählen.");
 // A hash mismatch means the report describes bytes other than the ones read here.
 var report=await processor.InspectAsync(input.FileName,input.Content,ct);report.Validate();if(report.InputHash!=original.Sha256)throw new DomainValidationException("Prüfbericht passt nicht zum Originalinhalt.");
 return new EInvoiceInspection(input.FileName,input.Content.ToArray(),report);}

 public async Task<EInvoiceArchiveResult> ArchiveAsync(Guid company,EInvoiceInspection input,CancellationToken ct=default)
 {Require(company);input.Assessment.Validate();
 // Each call builds a fresh original with a new id, so only its hash links it to the inspection.
 var original=OriginalDocument.Create(Guid.NewGuid(),company,input.FileName,input.Original,time.GetUtcNow());
 if(original.Sha256!=input.Assessment.InputHash)throw new DomainValidationException("Original seit der Prüfung verändert. Erneut prüfen.");
 return await store.ArchiveAsync(original,input.Assessment,ct);}

 public async Task RevalidateAsync(Guid company,Guid document,int version,CancellationToken ct=default)
 {Require(company,document);if(version<1)throw new DomainValidationException("Prüfstand neu laden.");
 // Both ids are compared, so a document from another company is rejected even if the store returns
 // it.
 var original=await documents.ReadAsync(company,document,ct);if(original.Id!=document||original.CompanyId!=company)throw new DomainValidationException("Mandantenfremdes Original.");
 // The version is passed on unchanged; the only check on it is the earlier one requiring it to be
 // at least 1.
 var report=await processor.InspectAsync(original.FileName,original.CopyContent(),ct);report.Validate();await store.AddValidationAsync(company,document,version,report,ct);}

 /// <summary>
 /// Every id is checked, so Require(company, Guid.Empty) throws even when the company id is valid.
 /// </summary>
 private static void Require(params Guid[] ids){if(ids.Any(x=>x==Guid.Empty))throw new DomainValidationException("Mandant und E-Rechnung auswählen.");}
}
