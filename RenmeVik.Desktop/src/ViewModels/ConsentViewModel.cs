/*
 * Drives the consent screen: the accept command runs only after both texts are ticked, stores
 * consent through the software service and then raises Accepted; in review-only mode the texts are
 * shown but the command stays disabled.
 */
using System;
using RenmeVik.Application.Software;

namespace RenmeVik.Desktop.ViewModels;

public sealed class ConsentViewModel:ObservableObject
{
 private bool terms,privacy,busy;private string error="";
 public ConsentViewModel(SoftwareService service,bool reviewOnly=false)
 {
  Documents=service.Documents;ReviewOnly=reviewOnly;
  // The busy flag and the Refresh calls disable the command while saving, so a second click cannot
  // start another AcceptAsync; on failure Accepted is not raised and an error text is shown.
  AcceptCommand=new UiCommand(async()=>{busy=true;AcceptCommand.Refresh();try{await service.AcceptAsync(TermsAccepted,PrivacyAccepted);Accepted?.Invoke();}
   catch(Exception){Error="Die Zustimmung konnte nicht lokal gespeichert werden. Der Programmstart bleibt gesperrt. Zugriffsrechte prüfen.";}finally{busy=false;AcceptCommand.Refresh();}},()=>!reviewOnly&&!busy&&terms&&privacy);
 }
 public LegalDocuments Documents{get;}public bool ReviewOnly{get;}public bool CanAgree=>!ReviewOnly;public string Heading=>ReviewOnly?"Nutzungsbedingungen und Datenschutz":"Vor dem ersten Start";
 public string Introduction=>ReviewOnly?"Hier können Sie die aktuelle Textfassung jederzeit vollständig lesen.":"Bitte beide Texte vollständig lesen. Ohne Bestätigung wird keine Buchhaltungsdatei geöffnet. Updates nur auf Ihren Klick oder mit gespeicherten Zugangsdaten und gesondert aktivierter Startoption. Keine Telemetrie.";
 public bool TermsAccepted{get=>terms;set{if(Set(ref terms,value))AcceptCommand.Refresh();}}
 public bool PrivacyAccepted{get=>privacy;set{if(Set(ref privacy,value))AcceptCommand.Refresh();}}
 public string Error{get=>error;private set=>Set(ref error,value);}public UiCommand AcceptCommand{get;}public Action? Accepted{get;set;}
}
