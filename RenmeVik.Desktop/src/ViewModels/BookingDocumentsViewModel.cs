/*
 * Backs the booking screen's document panel: it loads a company's document catalog, imports files,
 * previews stored originals and assigns documents to journal entries. Each reload fetches the
 * catalog on a worker thread, rebuilds Documents, recomputes link counts and restores both
 * selections by id. Long operations go through the injected run delegate, which also receives a
 * success message.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Desktop.Services;
namespace RenmeVik.Desktop.ViewModels;
public sealed class BookingDocumentsViewModel:ObservableObject{
 /// <summary>
 /// run executes work and takes the message to report on success; ready is an extra gate for every
 /// command.
 /// </summary>
 private readonly DocumentService service;private readonly IDocumentDialogs dialogs;private readonly Func<Func<Task>,string,Task> run;private readonly Func<bool> ready;private readonly Action<Guid> selectJournal;
 /// <summary>
 /// These empty defaults let Linked and JournalLinkCounts work before the first load.
 /// </summary>
 private Guid? company;private JournalInfo? journal;private DocumentInfo? draftDocument,assignmentDocument;private DocumentCatalog catalog=new(Array.Empty<DocumentInfo>(),Array.Empty<DocumentEventInfo>());private IReadOnlyDictionary<Guid,int> linkCounts=new Dictionary<Guid,int>();private string info="";
 public ObservableCollection<DocumentInfo> Documents{get;}=new();
 public BookingDocumentsViewModel(DocumentService service,IDocumentDialogs dialogs,Func<Func<Task>,string,Task> run,Func<bool> ready,Action<Guid> selectJournal){this.service=service;this.dialogs=dialogs;this.run=run;this.ready=ready;this.selectJournal=selectJournal;
  // Draft preview and assign read their selections with the null-forgiving operator, relying on
  // these enabled checks.
  ImportDraftCommand=new(()=>ImportAsync(false),Enabled);ClearDraftCommand=new(()=>{SelectedDraftDocument=null;return Task.CompletedTask;},()=>Enabled()&&SelectedDraftDocument!=null);PreviewDraftCommand=new(()=>run(()=>PreviewAsync(SelectedDraftDocument!.Id),"Belegvorschau geöffnet."),()=>Enabled()&&SelectedDraftDocument!=null);ReloadCommand=new(()=>run(LoadAsync,"Belegauswahl aktualisiert."),Enabled);AssignCommand=new(AssignAsync,()=>Enabled()&&journal!=null&&SelectedAssignmentDocument!=null);ImportForJournalCommand=new(()=>ImportAsync(true),()=>Enabled()&&journal!=null);OpenJournalCommand=new(OpenJournalAsync,()=>Enabled());
 }
 /// <summary>
 /// False until a company is chosen, and whenever ready returns false.
 /// </summary>
 private bool Enabled()=>service!=null&&dialogs!=null&&company!=null&&ready();
 /// <summary>
 /// Maps a journal entry id to the count of documents currently assigned to it; entries with none
 /// are absent.
 /// </summary>
 public IReadOnlyDictionary<Guid,int> JournalLinkCounts=>linkCounts;
 public UiCommand ImportDraftCommand{get;}
 public UiCommand ClearDraftCommand{get;}
 public UiCommand PreviewDraftCommand{get;}
 public UiCommand ReloadCommand{get;}
 public UiCommand AssignCommand{get;}
 public UiCommand ImportForJournalCommand{get;}
 public DocumentRowCommand OpenJournalCommand{get;}
 public DocumentInfo? SelectedDraftDocument{get=>draftDocument;set=>Set(ref draftDocument,value);}
 public DocumentInfo? SelectedAssignmentDocument{get=>assignmentDocument;set=>Set(ref assignmentDocument,value);}
 public string Info{get=>info;private set=>Set(ref info,value);}
 public string JournalLabel=>journal==null?"Buchung auswählen, um Belege zuzuordnen.":$"Belege zu {journal.DocumentNumber} · {journal.BookingDate:dd.MM.yyyy}";
 public string LinkedNames=>journal==null?"":string.Join(" · ",Linked(journal.Id).Select(x=>x.FileName));
 public void RefreshCommands(){foreach(var c in new UiCommand?[]{ImportDraftCommand,ClearDraftCommand,PreviewDraftCommand,ReloadCommand,AssignCommand,ImportForJournalCommand}){c?.Refresh();}OpenJournalCommand.Refresh();}
 /// <summary>
 /// Every property change re-evaluates all commands; the null check skips calls made before the
 /// constructor has created them.
 /// </summary>
 protected override void Changed(string name=""){base.Changed(name);if(ImportDraftCommand!=null)RefreshCommands();}
 /// <summary>
 /// Only a changed company id clears state; the catalog is reloaded either way, so reselecting the
 /// same company acts as a refresh.
 /// </summary>
 public async Task SetCompanyAsync(CompanyInfo? selected){if(company!=selected?.Id){company=selected?.Id;catalog=new(Array.Empty<DocumentInfo>(),Array.Empty<DocumentEventInfo>());Documents.Clear();SelectedDraftDocument=null;SelectedAssignmentDocument=null;SetJournal(null);Info="";linkCounts=new Dictionary<Guid,int>();Changed(nameof(JournalLinkCounts));}await LoadAsync();}
 public void SetJournal(JournalInfo? selected){journal=selected;Changed(nameof(JournalLabel));Changed(nameof(LinkedNames));}
 /// <summary>
 /// Selections are restored by id, so a selection missing from the new catalog becomes null. For
 /// each document and entry pair only the last event counts: if A was assigned to J and a later
 /// event for that pair is not Assigned, A is not counted for J.
 /// </summary>
 public async Task LoadAsync(){if(company==null||service==null)return;var catalog=await Task.Run(()=>service.LoadAsync(company.Value));var draft=SelectedDraftDocument?.Id;var assignment=SelectedAssignmentDocument?.Id;this.catalog=catalog;Documents.Clear();foreach(var item in catalog.Documents)Documents.Add(item);linkCounts=catalog.Events.Where(x=>x.JournalEntryId!=null).GroupBy(x=>(x.DocumentId,x.JournalEntryId)).Select(x=>x.Last()).Where(x=>x.EventType=="Assigned").GroupBy(x=>x.JournalEntryId!.Value).ToDictionary(x=>x.Key,x=>x.Count());Changed(nameof(JournalLinkCounts));SelectedDraftDocument=Documents.FirstOrDefault(x=>x.Id==draft);SelectedAssignmentDocument=Documents.FirstOrDefault(x=>x.Id==assignment);Changed(nameof(LinkedNames));}
 /// <summary>
 /// Applies the same last-event rule as the link counts, for one entry.
 /// </summary>
 private IReadOnlyList<DocumentInfo> Linked(Guid entry){var ids=catalog.Events.Where(x=>x.JournalEntryId==entry).GroupBy(x=>x.DocumentId).Where(x=>x.Last().EventType=="Assigned").Select(x=>x.Key).ToHashSet();return catalog.Documents.Where(x=>ids.Contains(x.Id)).ToArray();}
 /// <summary>
 /// The journal id is taken before the dialog opens, and a cancelled dialog does nothing. Single
 /// throws if the imported document is missing after the reload; when importing for a journal, the
 /// file stays stored even if the assignment then fails.
 /// </summary>
 private Task ImportAsync(bool forJournal){var entry=forJournal?journal?.Id:null;var path=dialogs.OpenDocument();if(path==null)return Task.CompletedTask;return run(async()=>{var result=await Task.Run(()=>service.ImportAsync(company!.Value,path));await LoadAsync();if(entry!=null){SelectedAssignmentDocument=Documents.Single(x=>x.Id==result.DocumentId);Info="Beleg ist importiert und bleibt gespeichert. Die Zuordnung wird jetzt geprüft; bei einem Fehler kann sie erneut versucht werden.";await AssignCoreAsync(result.DocumentId,entry.Value);}else{SelectedDraftDocument=Documents.Single(x=>x.Id==result.DocumentId);Info="Original gespeichert und für den Buchungsentwurf ausgewählt. Die Zuordnung entsteht beim Festschreiben.";}},forJournal?"Beleg importiert und zugeordnet.":"Beleg für Buchungsentwurf ausgewählt.");}
 private Task AssignAsync(){var document=SelectedAssignmentDocument!.Id;var entry=journal!.Id;return run(()=>AssignCoreAsync(document,entry),"Belegzuordnung geprüft und gespeichert.");}
 /// <summary>
 /// Reloads first so the duplicate check sees current events; an existing link returns early
 /// without calling the service.
 /// </summary>
 private async Task AssignCoreAsync(Guid document,Guid entry){await LoadAsync();if(Linked(entry).Any(x=>x.Id==document)){Info="Dieser Beleg ist dieser Buchung bereits zugeordnet.";return;}await Task.Run(()=>service!.SetAssignmentAsync(company!.Value,document,entry,true));Info="Belegzuordnung gespeichert. Die festgeschriebene Buchung bleibt unverändert.";await LoadAsync();}
 /// <summary>
 /// With one linked document it is previewed directly; with several the user picks one, and a null
 /// choice or one outside the list opens nothing.
 /// </summary>
 public Task OpenJournalAsync(object? parameter){if(parameter is not Guid entry||!Enabled())return Task.CompletedTask;return run(async()=>{selectJournal(entry);await LoadAsync();var items=Linked(entry);if(items.Count==0){Info="Noch kein Beleg zugeordnet. Unten einen vorhandenen Beleg wählen oder eine Datei importieren.";return;}var selected=items.Count==1?items[0].Id:dialogs!.ChooseDocument(items);if(selected!=null&&items.Any(x=>x.Id==selected))await PreviewAsync(selected.Value);},"Belegzuordnungen geprüft.");}
 /// <summary>
 /// Reads the document on a worker thread, then shows the preview.
 /// </summary>
 private async Task PreviewAsync(Guid document){var read=await Task.Run(()=>service.ReadAsync(company!.Value,document));dialogs.ShowPreview(read);Info="Hashgeprüfter Originalbeleg im lokalen Anzeigeprogramm geöffnet.";}
}
/// <summary>
/// running blocks re-entry until execute finishes, and Refresh runs before and in finally, so bound
/// controls disable and re-enable even on failure.
/// </summary>
public sealed class DocumentRowCommand:ICommand{private readonly Func<object?,Task> execute;private readonly Func<bool> enabled;private bool running;public DocumentRowCommand(Func<object?,Task> execute,Func<bool> enabled){this.execute=execute;this.enabled=enabled;}public event EventHandler? CanExecuteChanged;public bool CanExecute(object? parameter)=>!running&&enabled();public async void Execute(object? parameter)=>await ExecuteAsync(parameter);public async Task ExecuteAsync(object? parameter){if(!CanExecute(parameter))return;running=true;Refresh();try{await execute(parameter);}finally{running=false;Refresh();}}public void Refresh()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);}
