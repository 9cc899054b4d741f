/*
 * Serves as the application-level entry point for dunning. Most operations pass straight through
 * to the injected store. The three export methods each read their content, open an export attempt
 * with BeginExportAsync, write the file, and then close the attempt with EndExportAsync as
 * succeeded or failed. Candidates is a static helper that pairs every workspace item with an
 * exclusion reason for one stage and date.
 */
using RenmeVik.Domain.Dunning;
namespace RenmeVik.Application.Dunning;
public sealed record DunningDocumentInfo(Guid Id,Guid InvoiceId,string InvoiceNumber,int Stage,DateOnly Date,decimal Remaining,bool Voided,int Exports,string Note);
public sealed record DunningCandidate(DunningItem Item,string Exclusion);
public sealed record DunningWorkspace(Guid CompanyId,string CompanyName,int Revision,int SettingsVersion,DunningSettings Settings,IReadOnlyList<DunningItem> Items,IReadOnlyList<DunningBlock> Blocks,IReadOnlyList<DunningDocumentInfo> Documents,IReadOnlyList<DunningHistory> History,string Fingerprint);
/// <summary>
/// The office writer is optional; only ExportOfficeAsync needs it, and that method throws without
/// it.
/// </summary>
public sealed class DunningService(IDunningStore store,IDunningFiles files,RenmeVik.Application.Documents.IOfficeDocumentFiles? office=null)
{
    public async Task ExportOfficeAsync(Guid company,Guid id,string path,ReadOnlyMemory<byte> template,CancellationToken ct=default)
    {
        if(office is null)throw new InvalidOperationException("Office-Dokumentausgabe ist nicht verfügbar.");
        // The document is read before the attempt begins, so a failed read records no export
        // attempt.
        var document=await store.ReadDocumentAsync(company,id,ct);var attempt=await store.BeginExportAsync(company,id,path,ct);
        // Closing the failed attempt uses CancellationToken.None so it is still recorded when ct
        // was the cause; the original exception is then rethrown.
        try{await office.WriteNewAsync(path,template,RenmeVik.Application.Documents.DunningOfficeFields.From(document),ct);}catch{await store.EndExportAsync(company,attempt,false,CancellationToken.None);throw;}
        // This call sits outside the try, so an error while marking success is not recorded as a
        // failed attempt.
        await store.EndExportAsync(company,attempt,true,CancellationToken.None);
    }
    /// <summary>
    /// SingleOrDefault throws if two templates share the stage. With null settings or no template,
    /// every item gets the same save-templates message; otherwise DunningRules decides per item.
    /// The output keeps the order of Items.
    /// </summary>
    public static IReadOnlyList<DunningCandidate> Candidates(DunningWorkspace data,DateOnly date,int stage)
    { var template=data.Settings?.Templates.SingleOrDefault(x=>x.Stage==stage);return data.Items.Select(x=>new DunningCandidate(x,template is null?"Geprüfte Vorlagen zuerst speichern.":DunningRules.Exclusion(x,date,template,data.Blocks))).ToArray(); }
    public Task<DunningWorkspace> LoadAsync(Guid company,DateOnly date,CancellationToken ct=default) => store.LoadAsync(company,date,ct);
    public Task SaveSettingsAsync(Guid company,int revision,DunningSettings settings,CancellationToken ct=default) => store.SaveSettingsAsync(company,revision,settings,ct);
    public Task SaveBlockAsync(Guid company,int revision,DunningBlock block,CancellationToken ct=default) => store.SaveBlockAsync(company,revision,block,ct);
    public Task<DunningPreview> PreviewAsync(Guid company,DunningRequest request,CancellationToken ct=default) => store.PreviewAsync(company,request,ct);
    public Task<Guid> SaveAsync(Guid company,DunningPreview preview,bool reviewed,bool repeated,CancellationToken ct=default) => store.SaveAsync(company,preview,reviewed,repeated,ct);
    public Task<DunningDocument> ReadAsync(Guid company,Guid id,CancellationToken ct=default) => store.ReadDocumentAsync(company,id,ct);
    public Task VoidAsync(Guid company,int revision,Guid id,string note,CancellationToken ct=default) => store.VoidAsync(company,revision,id,note,ct);
    /// <summary>
    /// The check against IDunningPdfFiles runs first, so an unsupported file service fails before
    /// anything is read or recorded.
    /// </summary>
    public async Task ExportPdfAsync(Guid company,Guid id,string path,CancellationToken ct=default)
    { if(files is not IDunningPdfFiles pdfFiles)throw new InvalidOperationException("Lokale PDF-Ausgabe ist nicht verfügbar.");var pdf=await store.ReadPdfAsync(company,id,ct);var attempt=await store.BeginExportAsync(company,id,path,ct);try{await pdfFiles.WritePdfNewAsync(path,pdf.Content,ct);}catch{await store.EndExportAsync(company,attempt,false,CancellationToken.None);throw;}await store.EndExportAsync(company,attempt,true,CancellationToken.None); }
    public async Task ExportAsync(Guid company,Guid id,string path,CancellationToken ct=default)
    {
        var document=await store.ReadDocumentAsync(company,id,ct);var attempt=await store.BeginExportAsync(company,id,path,ct);
        // Writes the stored preview HTML, not a newly rendered one.
        try{await files.WriteNewAsync(path,document.Preview.Html,ct);}catch{await store.EndExportAsync(company,attempt,false,CancellationToken.None);throw;}
        await store.EndExportAsync(company,attempt,true,CancellationToken.None);
    }
}
