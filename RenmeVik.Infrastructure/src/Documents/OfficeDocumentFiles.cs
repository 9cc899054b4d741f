/*
 * Checks Word (.dotx) and OpenDocument (.ott) template packages and fills them into new .docx or
 * .odt files. Validate reads the zip in memory, rejects oversized or duplicated entries, active
 * content and external references, and checks the {{Name}} placeholders in the gathered paragraph
 * text against DunningOfficeFields.Required. WriteNewAsync validates the target path and template,
 * then copies every entry into a temporary zip. While copying, it switches template media types to
 * document types and passes each paragraph of each XML part to Replace, which draws on one text
 * budget shared by reference. The finished temporary file is moved onto the target path, and any
 * leftover temporary file is deleted.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RenmeVik.Application.Documents;
namespace RenmeVik.Infrastructure.Documents;
public sealed class OfficeDocumentFiles : IOfficeDocumentFiles
{
static readonly XNamespace Word="http://schemas.openxmlformats.org/wordprocessingml/2006/main";
static readonly XNamespace Text="urn:oasis:names:tc:opendocument:xmlns:text:1.0";
/// <summary>
/// Group 1 captures the name between double braces; names cannot contain braces, so "{{Name}}"
/// yields "Name".
/// </summary>
static readonly Regex Tokens=new("\\{\\{([^{}]+)\\}\\}",RegexOptions.CultureInvariant);
public static string LocalPath(string path,params string[] extensions){
  // The extension check lowercases only the path side, so extensions must be passed lowercase; for
  // example "C:\out\Brief.DOCX" with ".docx" passes, while UNC paths and network drives throw.
  if(!Path.IsPathFullyQualified(path)||path.StartsWith("\\\\",StringComparison.Ordinal)||new DriveInfo(Path.GetPathRoot(path)!).DriveType==DriveType.Network||!extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))throw new ArgumentException("Lokalen absoluten Dateinamen mit passender Endung wählen.");
  return Path.GetFullPath(path);
}
/// <summary>
/// DTDs are prohibited, so a part with a DOCTYPE throws; the 20 MiB character cap bounds parsing,
/// and whitespace is kept so WriteNewAsync writes text back unchanged.
/// </summary>
static XDocument Xml(Stream input)
  {using var reader=XmlReader.Create(input,new()
    {DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=20*1024*1024});
   return XDocument.Load(reader,LoadOptions.PreserveWhitespace);}
public static string Validate(ReadOnlyMemory<byte>bytes,string?expected=null)
{
  // 5242880 bytes is 5 MiB.
  int length=bytes.Length;if(length<100||length>5242880)throw new InvalidDataException("Vorlage muss ein DOTX-/OTT-Paket bis 5 MiB sein.");
  using var source=new MemoryStream(bytes.ToArray(),false);using var zip=new ZipArchive(source,ZipArchiveMode.Read);
  // Entry count, summed uncompressed Length and case-insensitive duplicate names are checked
  // before any entry is read; "a.xml" and "A.xml" together fail.
  if(zip.Entries.Count>256||zip.Entries.Sum(x=>x.Length)>20*1024*1024||zip.Entries.Select(x=>x.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=zip.Entries.Count)throw new InvalidDataException("Vorlagenpaket ist zu groß oder enthält doppelte Einträge.");
  // Any package with word/document.xml counts as Word and every other package as OpenDocument; the
  // returned format must equal expected when one is given.
  bool word=zip.GetEntry("word/document.xml")!=null;string actual=word?".dotx":".ott";if(expected!=null&&actual!=expected)throw new InvalidDataException("Vorlagenformat passt nicht zur gewählten Ausgabe.");
  string body="";
  foreach(var entry in zip.Entries)
  {
   // The folder keywords match case-insensitively anywhere in the name.
   var name=entry.FullName;if(name.Contains("..",StringComparison.Ordinal)||name.StartsWith('/')||name.Contains('\\')||name.Contains(':')||name.EndsWith(".svg",StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(name,"vba|activex|embeddings|scripts|basic/|objectreplacements|objects/",RegexOptions.IgnoreCase))throw new InvalidDataException("Makros, aktive Inhalte, SVG-Bilder oder unsichere Paketpfade sind nicht erlaubt. Bilder als PNG/JPEG einbetten.");
   // Only .xml and .rels parts are parsed; images and other binaries are not inspected.
   if(name.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".rels",StringComparison.OrdinalIgnoreCase))
   {using var stream=entry.Open();var doc=Xml(stream);
    // An element fails for an External TargetMode, a Target with a colon or UNC prefix, an href
    // other than an existing Pictures/ entry after percent-decoding (links starting with # pass),
    // a script, event or object element, or a Word field other than PAGE or NUMPAGES. Example:
    // href "Pictures/a%20b.png" passes only if the entry "Pictures/a b.png" exists.
    bool unsafeReference(XElement x)=>x.Attributes().Any(attribute=>{var v=attribute.Value;if(attribute.Name.LocalName=="TargetMode")return v=="External";if(attribute.Name.LocalName=="Target")return v.Contains(':')||v.StartsWith("\\\\",StringComparison.Ordinal);if(attribute.Name.LocalName!="href"||v==""||v.StartsWith('#'))return false;var decoded=Uri.UnescapeDataString(v);return!decoded.StartsWith("Pictures/",StringComparison.Ordinal)||decoded.Contains('\\')||decoded.Split('/').Any(part=>part==""||part=="."||part=="..")||zip.GetEntry(decoded)==null;})||(x.Name.LocalName is "event-listeners" or "script" or "object" or "object-ole")||x.Name==Word+"instrText"&&!new[]{"PAGE","NUMPAGES"}.Contains(x.Value.Trim())||x.Name==Word+"fldSimple"&&!new[]{"PAGE","NUMPAGES"}.Contains(((string?)x.Attribute(Word+"instr")??"").Trim());
    if(doc.Descendants().Any(unsafeReference))throw new InvalidDataException("Externe Ressourcen, Verknüpfungen oder aktive Dokumentfelder entfernen und Bilder einbetten.");
    // Only the Word body, headers and footers, or ODF content.xml and styles.xml feed body; in
    // Word only w:t text is joined. Paragraphs are joined by newlines, so a token split across
    // paragraphs is not recognised.
    if(word?name=="word/document.xml"||name.StartsWith("word/header",StringComparison.Ordinal)||name.StartsWith("word/footer",StringComparison.Ordinal):name=="content.xml"||name=="styles.xml")
    body+="\n"+string.Join("\n",doc.Descendants().Where(x=>word?x.Name==Word+"p":x.Name==Text+"p"||x.Name==Text+"h").Select(x=>string.Concat(x.DescendantNodes().OfType<XText>().Where(n=>!word||n.Parent?.Name==Word+"t").Select(n=>n.Value))));
   }
  }
  if(word)
  {var content=zip.GetEntry("[Content_Types].xml")?.Open()??throw new InvalidDataException("DOTX-Inhaltstyp fehlt.");
   // The main part must carry the template content type, which WriteNewAsync later rewrites.
   using var contentStream=content;if(!Xml(contentStream).Descendants().Any(x=>(string?)x.Attribute("PartName")=="/word/document.xml"&&(string?)x.Attribute("ContentType")=="application/vnd.openxmlformats-officedocument.wordprocessingml.template.main+xml"))throw new InvalidDataException("Eine echte Word-Vorlage (.dotx) auswählen.");
  }
  else
  {var mt=zip.GetEntry("mimetype")?.Open()??throw new InvalidDataException("OTT-Inhaltstyp fehlt.");
   // The mimetype entry must equal the text-template type exactly, with no trailing newline.
   using var mimeStream=mt;using var reader=new StreamReader(mimeStream);if(reader.ReadToEnd()!="application/vnd.oasis.opendocument.text-template"||zip.GetEntry("META-INF/manifest.xml")==null)throw new InvalidDataException("Eine echte OpenOffice-Vorlage (.ott) auswählen.");
  }
  // Either {{Dokumenttext}} alone or every required field must appear.
  if(!body.Contains("{{Dokumenttext}}",StringComparison.Ordinal)&&DunningOfficeFields.Required.Any(x=>!body.Contains("{{"+x+"}}",StringComparison.Ordinal)))throw new InvalidDataException("Pflichtplatzhalter fehlen. Alle Datenfelder der Beispielvorlage oder {{Dokumenttext}} verwenden.");
  var known=DunningOfficeFields.Required.Concat(new[]{"Abgleichhinweis","Dokumenttext"}).ToHashSet(StringComparer.Ordinal);
  // Names compare case-sensitively, so {{dokumenttext}} is unknown.
  if(Tokens.Matches(body).Any(x=>!known.Contains(x.Groups[1].Value)))throw new InvalidDataException("Unbekannten Platzhalter in der Vorlage korrigieren.");
  // Any double brace left after removing well-formed tokens marks a broken placeholder such as
  // "{{Name}".
  string sanitized=Tokens.Replace(body,"");if(sanitized.Contains("{{",StringComparison.Ordinal)||sanitized.Contains("}}",StringComparison.Ordinal))throw new InvalidDataException("Unvollständigen Platzhalter in der Vorlage korrigieren.");
  return actual;
}
public async Task WriteNewAsync(string path,ReadOnlyMemory<byte>template,IReadOnlyDictionary<string,string>fields,CancellationToken ct)
{
  // The target extension picks the format, and the template must be of the matching kind.
  path=LocalPath(path,".docx",".odt");bool word=Path.GetExtension(path).Equals(".docx",StringComparison.OrdinalIgnoreCase);Validate(template,word?".dotx":".ott");
  // Writing to a unique sibling file keeps a partial document from ever appearing under path.
  string temporary=path+"."+Guid.NewGuid().ToString("N")+".partial";
  try{
   using(var source=new MemoryStream(template.ToArray(),false))using(var input=new ZipArchive(source,ZipArchiveMode.Read))
   {
    await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    {
     // Budget of 32 Mi characters of paragraph text for the whole output, decremented by every
     // Replace call.
     long remainingText=32*1024*1024L;
     // leaveOpen keeps the file stream usable after the archive writes its central directory on
     // disposal, so the flushes below still work.
     using(var output=new ZipArchive(stream,ZipArchiveMode.Create,true))
     {
      // The ODF mimetype entry goes first and uncompressed, with the document type; the template's
      // own mimetype entry is skipped below.
      if(!word){using var mt=output.CreateEntry("mimetype",CompressionLevel.NoCompression).Open();mt.Write(System.Text.Encoding.ASCII.GetBytes("application/vnd.oasis.opendocument.text"));}
      foreach(var entry in input.Entries)
      {
       ct.ThrowIfCancellationRequested();if(entry.FullName=="mimetype")continue;
       using var read=entry.Open();using var write=output.CreateEntry(entry.FullName).Open();
       // Only .xml parts are rewritten; .rels and binary parts are copied byte for byte.
       if(entry.FullName.EndsWith(".xml",StringComparison.OrdinalIgnoreCase))
       {var doc=Xml(read);
        if(entry.FullName=="[Content_Types].xml")foreach(var x in doc.Descendants().Attributes("ContentType"))x.Value=x.Value.Replace("wordprocessingml.template.main+xml","wordprocessingml.document.main+xml",StringComparison.Ordinal);
        if(entry.FullName=="META-INF/manifest.xml")foreach(var x in doc.Descendants().Attributes().Where(x=>x.Name.LocalName=="media-type"))x.Value=x.Value.Replace("application/vnd.oasis.opendocument.text-template","application/vnd.oasis.opendocument.text",StringComparison.Ordinal);
        // The array snapshot is needed because Replace swaps nodes inside the tree. Every XML part
        // is processed, so fields must hold every placeholder used anywhere or Replace throws.
        foreach(var p in doc.Descendants().Where(x=>word?x.Name==Word+"p":x.Name==Text+"p"||x.Name==Text+"h").ToArray())Replace(p,fields,word,ref remainingText);
        doc.Save(write,SaveOptions.DisableFormatting);continue;
       }
       await read.CopyToAsync(write,ct);
      }
     }
     await stream.FlushAsync(ct);
     // Flush(true) forces the bytes to disk before the rename.
     stream.Flush(true);
    }
   }
   ct.ThrowIfCancellationRequested();
   // Move does not overwrite, so it throws if path exists.
   File.Move(temporary,path,false);
  }
  finally{if(File.Exists(temporary))File.Delete(temporary);}
}
/// <summary>
/// Fills the placeholders of one paragraph even when a token is split across several text nodes,
/// then turns newlines in the result into line-break elements.
/// </summary>
internal static void Replace(XElement paragraph,IReadOnlyDictionary<string,string>fields,bool word,ref long remainingText)
{
 var txt=paragraph.DescendantNodes().OfType<XText>().Where(x=>!word||x.Parent?.Name==Word+"t").ToArray();
 // Final length is computed before any change, so an over-budget paragraph throws with the tree
 // untouched; 20 characters with {{Name}} (8) and a 30-character value give 42.
 var text=string.Concat(txt.Select(x=>x.Value));var matches=Tokens.Matches(text).Cast<Match>().ToArray();long output=text.Length;
 foreach(var match in matches){if(!fields.TryGetValue(match.Groups[1].Value,out var value))throw new InvalidDataException("Unbekannter Platzhalter.");output+=value.Length-match.Length;}
 remainingText-=output;if(remainingText<0)throw new InvalidDataException("Die ausgefüllte Vorlage erzeugt zu viel Text. Wiederholte Datenplatzhalter reduzieren.");
 // Working from the last match backwards keeps the offsets of earlier matches pointing at
 // unchanged text.
 foreach(var match in matches.Reverse())
 {if(!fields.TryGetValue(match.Groups[1].Value,out var value))throw new InvalidDataException("Unbekannter Platzhalter.");int start=0,target=match.Index,end=target+match.Length;
  // Each overlapping node keeps its text before and after the token, and only the node where the
  // token starts receives the value. Example: nodes "Hallo {{Na" and "me}}!" with the match at
  // 6..14 become "Hallo "+value and "!".
  foreach(var n in txt){var v=n.Value;int after=start+v.Length;if(after>target&&start<end){var left=target>start?n.Value[..(target-start)]:"";var right=end<after?n.Value[(end-start)..]:"";n.Value=left+(target>=start?value:"")+right;}start=after;}
 }
 foreach(var line in paragraph.DescendantNodes().OfType<XText>().Where(x=>x.Value.Contains('\n')||x.Value.Contains('\r')).ToArray())
 {if(word&&line.Parent?.Name!=Word+"t")continue;var lines=line.Value.Replace("\r\n","\n").Replace('\r','\n').Split('\n');
  // The whole w:t becomes w:t, w:br, w:t and so on, each with xml:space preserve so edge spaces
  // survive; other attributes of the original w:t are not copied.
  if(word)line.Parent!.ReplaceWith(lines.SelectMany((x,i)=>i==0?new object[]{new XElement(Word+"t",new XAttribute(XNamespace.Xml+"space","preserve"),x)}:new object[]{new XElement(Word+"br"),new XElement(Word+"t",new XAttribute(XNamespace.Xml+"space","preserve"),x)}));
  else line.ReplaceWith(lines.SelectMany((x,i)=>i==0?new object[]{new XText(x)}:new object[]{new XElement(Text+"line-break"),new XText(x)}));}
}
}
