/*
 * Validates company, profile and note inputs, hands all loading and saving to the injected store,
 * and turns a saved record into a plain-text report. ExportAsync chains three steps: ReadAsync
 * fetches the record from the store, Render formats it, and the files dependency writes the text.
 * Render calls Readiness, which builds a checklist of missing prerequisites and then always
 * appends one final open item, so its list is never empty.
 */
using System.Text;
using System.Text.Json;
using RenmeVik.Domain;
using RenmeVik.Domain.Elster;
using RenmeVik.Domain.Vat;
namespace RenmeVik.Application.Elster;
public sealed record ElsterRecordInfo(Guid Id,int Sequence,string Kind,int Version,Guid?VatReportId,DateTime TimestampUtc,string Actor,string Note);
public sealed record ElsterSavedRecord(ElsterRecordInfo Info,ElsterPayload Payload,string Sha256);
public sealed record ElsterWorkspace(int Revision,IReadOnlyList<ElsterProfile>Profiles,IReadOnlyList<ElsterRecordInfo>History,IReadOnlyList<Vat.VatReportInfo>VatReports);
public sealed record ElsterPreview(int Revision,string VatFingerprint,ElsterPayload Payload);
/// <summary>
/// Each async member after the guard passes straight to one dependency: store, inspector or files.
/// </summary>
public sealed class ElsterService(IElsterStore store,IEricPackageInspector inspector,IElsterFiles files)
{
 /// <summary>
 /// Every method that takes a company calls this guard first, so Guid.Empty is rejected before the
 /// store is reached.
 /// </summary>
 static void Company(Guid company){if(company==Guid.Empty)throw new DomainValidationException("Mandant auswählen.");}
 public Task<ElsterWorkspace> LoadAsync(Guid company,CancellationToken ct=default){Company(company);return store.LoadAsync(company,ct);}
 public Task<EricPackageEvidence> InspectAsync(string root,CancellationToken ct=default)=>inspector.InspectAsync(root,ct);
 public Task SaveProfileAsync(Guid company,int revision,ElsterProfileDraft draft,CancellationToken ct=default){Company(company);ValidateProfile(draft);return store.SaveProfileAsync(company,revision,draft,ct);}
 /// <summary>
 /// The note is passed to VatCalculator.Text with a limit of 1000 before the store builds the
 /// preview.
 /// </summary>
 public Task<ElsterPreview>PreviewAsync(Guid company,Guid report,string note,CancellationToken ct=default){Company(company);VatCalculator.Text(note,1000);return store.PreviewAsync(company,report,note,ct);}
 public Task<Guid>SavePreparationAsync(Guid company,ElsterPreview preview,CancellationToken ct=default){Company(company);return store.SavePreparationAsync(company,preview,ct);}
 public Task<Guid>RunSelfTestAsync(Guid company,int revision,string note,CancellationToken ct=default){Company(company);VatCalculator.Text(note,1000);return store.RunSelfTestAsync(company,revision,note,ct);}
 public Task<ElsterSavedRecord>ReadAsync(Guid company,Guid id,CancellationToken ct=default){Company(company);return store.ReadAsync(company,id,ct);}
 /// <summary>
 /// Going through ReadAsync means the company guard also applies to exports.
 /// </summary>
 public async Task ExportAsync(Guid company,Guid id,string path,CancellationToken ct=default)=>await files.WriteNewAsync(path,Render(await ReadAsync(company,id,ct)),ct);
 public static void ValidateProfile(ElsterProfileDraft draft)
 {
  VatCalculator.Text(draft.SourceNote,1000);
  // Length and control characters are checked on the manufacturer id itself, not on a trimmed
  // copy.
  if(draft.ManufacturerId.Length>100||draft.ManufacturerId.Any(char.IsControl))throw new DomainValidationException("Herstellerkennung: höchstens 100 Zeichen ohne Steuerzeichen; keine fremde Kennung verwenden.");
  var p=draft.Package;
  // The package evidence is optional. When it is present it needs 1 to 4000 files and a
  // 64-character fingerprint, and its paths must be unique ignoring case, so "lib/A.dll" and
  // "LIB/a.dll" count as duplicates.
  if(p is not null){const int max=4000;int n=p.Files.Count;if(n is<1or>max||p.Fingerprint.Length!=64||p.Files.Select(x=>x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=p.Files.Count)throw new DomainValidationException("Unvollständiger Paketnachweis.");
   // The hash must be 64 uppercase hex digits. Paths are split on '/', and any empty, "." or ".."
   // segment is rejected, so "a//b", "/a" and "../a" all fail.
   foreach(var x in p.Files)if(x.Bytes<0||x.Sha256.Length!=64||x.Sha256.Any(c=>!char.IsAsciiHexDigitUpper(c))||x.Path.Length>500||x.Path.Split('/').Any(y=>y is ""or"."or"..")||x.Path.Contains('\\')||x.Path.Contains(':')||x.Path.Any(char.IsControl))throw new DomainValidationException("Ungültiger Paketdateinachweis.");}
 }
 public static string Readiness(ElsterProfile p)
 {
  var missing=new List<string>();
  // The null-conditional checks let a null profile through, and then all three of these items are
  // reported.
  if(p?.RegistrationConfirmed!=true)missing.Add("Herstellerregistrierung nicht bestätigt");
  if(string.IsNullOrWhiteSpace(p?.ManufacturerId))missing.Add("eigene Hersteller-ID fehlt");
  if(p?.TermsReviewed!=true)missing.Add("Nutzungsbedingungen nicht bestätigt");
  // The else branch runs only when p and its Package are both non-null.
  if(p?.Package is null)missing.Add("offizielles ERiC-Paket fehlt");else{
   // Either a Windows .dll or a Linux shared object counts as a native library.
   if(!p.Package.Files.Any(x=>x.Path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||IsLinuxLibrary(x.Path)))missing.Add("keine native Bibliotheksdatei erfasst");
   if(!p.Package.Files.Any(x=>x.Path.EndsWith(".h",StringComparison.OrdinalIgnoreCase)))missing.Add("keine C-Header erfasst");
   if(!p.Package.Files.Any(x=>x.Path.EndsWith(".xsd",StringComparison.OrdinalIgnoreCase)))missing.Add("keine Jahres-Schemas erfasst");
  }
  // This item is added unconditionally, so the result always lists at least one bullet.
  missing.Add("amtliche Jahres-Schemas, Herkunft, Version und native Aufrufsignaturen noch nicht als Laufzeitadapter freigegeben");
  return "Amtliche ERiC-Prüfung: NICHT AUSGEFÜHRT. Keine Übermittlung.\n"+string.Join("\n",missing.Select(x=>"• "+x));
 }
 public static bool IsLinuxLibrary(string path)
 {
  var name=Path.GetFileName(path);
  // The ordinal comparison makes this case-sensitive, so "LIB.SO" does not match.
  if(name.EndsWith(".so",StringComparison.Ordinal))return true;
  int i=name.LastIndexOf(".so.",StringComparison.Ordinal);
  // Every part after the last ".so." must be a non-empty run of digits. "libx.so.1.2" yields
  // ["1","2"] and passes, while "libx.so.1a" and "libx.so." fail.
  return i>=0&&name[(i+4)..].Split('.').All(part=>part.Length>0&&part.All(char.IsAsciiDigit));
 }
 public static string Render(ElsterSavedRecord saved)
 {
  var payload=saved.Payload;
  var b=new StringBuilder("ELSTER-/ERiC-VORBEREITUNG – LOKAL – NICHT ÜBERMITTELT\n");
  // The "O" format prints the timestamp in round-trip ISO 8601 form.
  b.AppendLine($"{saved.Info.Kind} · lokaler Stand {saved.Info.Version} · Ereignis {saved.Info.Sequence}\n{saved.Info.TimestampUtc:O} · {saved.Info.Actor}\nSHA-256 Prüfarbeleg: {saved.Sha256}\nPrüfvermerk: {payload.Note}\n");
  // Readiness is printed even when the payload has no profile.
  b.AppendLine(Readiness(payload.Profile));
  if(payload.Profile is{}p){
   b.AppendLine($"\nProfil v{p.Version} · Hersteller-ID (Angabe, nicht amtlich verifiziert): {p.ManufacturerId}\nQuelle / Bedingungen: {p.SourceNote}");
   if(p.Package is{}e){b.AppendLine($"Paketordner bei Erfassung: {e.Root}\nManifest SHA-256: {e.Fingerprint}");foreach(var f in e.Files)b.AppendLine($"{f.Path} · {f.Bytes} Bytes · {f.Sha256}");}}
  if(payload.Preparation is{}x){
   b.AppendLine($"\n{x.Format}\nJahr {x.Year} · {x.Frequency} · Zeitraum {x.Period} · Kz10 {x.Amendment}\nUStVA-Quelle {x.VatReportId} · SHA-256 {x.VatReportSha256}\nHistorische Übergabe; spätere Änderungen können einen neuen UStVA-Stand erfordern.");
   foreach(var f in x.Fields)b.AppendLine($"Kz{f.Code}: {f.Value} EUR · {(f.WholeEuros?"volle EUR":"Centgenau")}");
   b.AppendLine("\nEigenes Übergabemodell (JSON), nicht für Mein-ELSTER-Upload bestimmt:");
   // The preparation record is serialized as indented JSON using otherwise default serializer
   // options.
   b.AppendLine(JsonSerializer.Serialize(x,new JsonSerializerOptions{WriteIndented=true}));
  }
  if(payload.SelfTest is{}t){
   b.AppendLine($"\n{t.Rules}\nAusschließlich interne synthetische Testfälle, keine ERiC-Plausibilisierung.");
   // Invariant culture with "0.00" prints 12.5 as "12.50" whatever the machine locale is.
   foreach(var e in t.Cases)b.AppendLine($"{e.Name}: {(e.Passed?"BESTANDEN":"FEHLGESCHLAGEN")} · erwartet {e.Expected.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)} · erhalten {e.Actual.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)} · {e.Details}");
  }
  return b.ToString();
 }
}
