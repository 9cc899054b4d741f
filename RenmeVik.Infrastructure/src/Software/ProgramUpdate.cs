/*
 * Describes a self-contained win-x64 program build as a JSON manifest of relative paths, sizes and
 * SHA-256 hashes. Read loads a manifest, Create compares two manifests and lists which files to
 * ship and which to delete, and VerifyFilesAsync checks files on disk against a manifest. Each of
 * these calls Validate first, and Validate runs ValidatePath on every entry. LocalConsentStore
 * keeps one consent receipt as JSON in a given directory and writes it through a staged file.
 */
using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions; using RenmeVik.Application.Software;
namespace RenmeVik.Infrastructure.Software;public sealed record ProgramFile(string Path,long Bytes,string Sha256);
public sealed record ProgramManifest(string Version,string Platform,bool SelfContained,IReadOnlyList<ProgramFile>Files);
public sealed record IncrementalUpdatePlan(ProgramManifest Base,ProgramManifest Target,IReadOnlyList<ProgramFile>Changed,IReadOnlyList<ProgramFile>Removed){
/// <summary>
/// The size check runs before deserializing, so an empty file or one over 16 MiB is rejected
/// without being parsed, and a JSON null also throws.
/// </summary>
public static ProgramManifest Read(string path){var i=new FileInfo(path);if(i.Length is<1 or>16_777_216)throw new InvalidDataException("Programmmanifest fehlt oder ist zu groß.");var m=JsonSerializer.Deserialize<ProgramManifest>(File.ReadAllBytes(path))??throw new InvalidDataException("Programmmanifest fehlt.");Validate(m);return m;}
public static IncrementalUpdatePlan Create(ProgramManifest baseline,ProgramManifest target){
// Version comparison is numeric per part, so target 1.2.10 counts as newer than baseline 1.2.9.
Validate(baseline);Validate(target);if(Version.Parse(target.Version)<=Version.Parse(baseline.Version))throw new InvalidDataException("Zielversion muss neuer sein.");
var oldFiles=baseline.Files.ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);var newFiles=target.Files.ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);
// Paths are looked up ignoring case, so a target "help/a.txt" matching a baseline "Help/a.txt"
// throws rather than being treated as the same file.
foreach(var file in target.Files)if(oldFiles.TryGetValue(file.Path,out var old)&&old.Path!=file.Path)throw new InvalidDataException("Schreibweise eines Programmdateipfads geändert.");
// Changed holds target files that are new or differ in hash or size, and Removed holds baseline
// files whose path is gone from the target.
return new(baseline,target,[.. target.Files.Where(x=>!oldFiles.TryGetValue(x.Path,out var old)||old.Sha256!=x.Sha256||old.Bytes!=x.Bytes)],[.. baseline.Files.Where(x=>!newFiles.ContainsKey(x.Path))]);
}
public static void Validate(ProgramManifest manifest){
// The version must be exactly three numeric parts of one to four digits each, and the manifest
// must list between 1 and 30000 files.
if(!Regex.IsMatch(manifest.Version??"","^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$")||!Version.TryParse(manifest.Version,out _)||manifest.Platform!="win-x64"||!manifest.SelfContained||manifest.Files==null||manifest.Files.Count is <1 or >30000)throw new InvalidDataException("Ungültiger Programmstand.");
var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// A hash must be 64 uppercase hex characters, which matches Convert.ToHexString output in
// VerifyFilesAsync, and paths that differ only in case count as duplicates.
foreach(var f in manifest.Files){ValidatePath(f.Path);if(!names.Add(f.Path)||f.Bytes<0||!Regex.IsMatch(f.Sha256??"","^[A-F0-9]{64}$"))throw new InvalidDataException("Doppelter Pfad oder ungültige Dateiangabe.");}
if(!names.Contains("RenmeVik.Desktop.exe"))throw new InvalidDataException("Programmeinstieg fehlt.");
// Rejects a file whose path is also a folder of another entry: with "Help" and "Help/a.txt", the
// prefix "Help" of the second is found in names.
if(names.Any(p=>names.Contains(p+"/")||p.Split('/').SkipLast(1).Select((_,i)=>string.Join('/',p.Split('/').Take(i+1))).Any(names.Contains)))throw new InvalidDataException("Dateipfad kollidiert mit einem Ordner.");
}
public static void ValidatePath(string path)
{
    // Only '/' separates segments, and empty, ".", ".." segments, trailing dots or spaces, and
    // reserved device names such as "nul.txt" are refused.
    if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains('\\') || (path.Any(c => c < ' ' || "<>:\"|?*{};".Contains(c)) || path.Split('/').Any(p => p == "" || p == "." || p == ".." || p.EndsWith('.') || p.EndsWith(' ') || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase))))
        throw new InvalidDataException("Unsicherer Programmdateipfad.");
    var leaf = path.Split('/')[^1];
    // The ".pem" ban has a single exception, the one listed certifi bundle path.
    if (Regex.IsMatch(leaf, "(?i)\\.(ledger(key)?|db|sqlite|sqlite3|pdb|pfx|p12|protected)(-|$)|^(consent\\.json|appearance\\.txt|workspace\\.json|window-placement\\.json|Zugang\\.txt|\\.env|unins\\d{3}.*)$") || leaf.Contains("update-private", StringComparison.OrdinalIgnoreCase) || leaf.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) && path != "DocumentRenderer/program/python-core-3.13.15/lib/pip/_vendor/certifi/cacert.pem")
        throw new InvalidDataException("Benutzerdatei, Schlüssel oder Installationsverwaltung im Programmmanifest.");
    var root = path.Split('/')[0];
    bool resourceCulture = Regex.IsMatch(path, "^(cs|de|es|fr|it|ja|ko|pl|pt-BR|ru|tr|zh-Hans|zh-Hant)/[^/]+\\.resources\\.dll$");
    // A nested path is allowed only under the listed roots or as a culture resource assembly such
    // as "de/X.resources.dll".
    var unmanaged = path.Contains('/') && !resourceCulture && root is not ("Help" or "Licenses" or "EInvoiceTools" or "DocumentRenderer" or "DocumentTemplates" or "runtimes");
    // A top-level file must be createdump.exe, start with "RenmeVik.", or end in .dll, .json or
    // .txt.
    if (unmanaged || (!path.Contains('/') && leaf != "createdump.exe" && !leaf.StartsWith("RenmeVik.", StringComparison.Ordinal) && !Regex.IsMatch(leaf, "(?i)\\.(dll|json|txt)$")))
        throw new InvalidDataException("Nicht verwalteter Programmbereich.");
}
/// <summary>
/// For each file, the full path must stay under root. Then every component from the file up to and
/// including root is checked for reparse points, and only after that are the length and hash
/// compared.
/// </summary>
public static async Task VerifyFilesAsync(string directory,ProgramManifest manifest,CancellationToken ct=default){Validate(manifest);var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));foreach(var file in manifest.Files){ct.ThrowIfCancellationRequested();var path=Path.GetFullPath(Path.Combine(root,file.Path));if(!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Pfad außerhalb des Programms.");for(var c=path;c!=null;c=Path.GetDirectoryName(c)){if((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Verknüpfter Programmpfad.");if(c.Equals(root,StringComparison.OrdinalIgnoreCase))break;}await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(input.Length!=file.Bytes||Convert.ToHexString(await SHA256.HashDataAsync(input,ct))!=file.Sha256)throw new InvalidDataException("Programmdatei fehlt oder wurde verändert: "+file.Path);}}
}
public sealed class LocalConsentStore(string directory):IConsentStore{
private readonly string path=Path.Combine(Path.GetFullPath(directory),"consent.json");
public async Task<ConsentReceipt?>ReadAsync(CancellationToken ct){
    if(!File.Exists(path))return null;
    await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
    // A file over 8192 bytes and malformed JSON are both read as null, the same as a missing file.
    if(stream.Length>8192)return null;
    try{return await JsonSerializer.DeserializeAsync<ConsentReceipt>(stream,cancellationToken:ct);}catch(JsonException){return null;}
}
public async Task WriteAsync(ConsentReceipt receipt,CancellationToken ct){
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // The GUID makes each staged name unique, and CreateNew fails rather than reuse an existing
    // file.
    var staged=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try{await using(var stream=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await JsonSerializer.SerializeAsync(stream,receipt,cancellationToken:ct);await stream.FlushAsync(ct);stream.Flush(flushToDisk:true);}
        ct.ThrowIfCancellationRequested();
        // The move replaces any existing receipt. If cancellation or an error stops the move, the
        // finally block deletes the staged file.
        File.Move(staged,path,overwrite:true);
    }finally{if(File.Exists(staged))File.Delete(staged);}
}
}
