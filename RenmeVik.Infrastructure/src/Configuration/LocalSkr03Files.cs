/*
 * Loads a fixed chart-of-accounts PDF and turns it into a catalog of accounts. The bytes are
 * size-checked and their hash is compared with a constant chosen by the framework. The engine then
 * runs "chart-text" on them, and the XML of positioned text glyphs it returns is validated and
 * parsed. Parse rebuilds rows from glyph coordinates in two columns per page, then expands account
 * ranges and rejects duplicate numbers. ImportAsync runs the same read and inspect steps before
 * copying the bytes into the configured path through a staging file.
 */
using System.Globalization; using System.Text; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using System.Xml; using System.Xml.Linq; using RenmeVik.Application.Configuration; using RenmeVik.Domain; using RenmeVik.Infrastructure.DataFiles; using RenmeVik.Infrastructure.EInvoices;
namespace RenmeVik.Infrastructure.Configuration;
public sealed class LocalSkr03Files : ISkr03Files {
 /// <summary>
 /// Only "SKR03" and "SKR04" are accepted; the stored file is the framework name plus "-2026.pdf",
 /// e.g. "SKR04-2026.pdf", and SourceHash picks the matching constant.
 /// </summary>
 private readonly string framework; public LocalSkr03Files(string directory,ILocalEInvoiceEngine engine,string framework="SKR03"){this.engine=engine;if(framework!="SKR03"&&framework!="SKR04")throw new ArgumentException("Nicht unterstützter Kontenrahmen.");this.framework=framework;path=Path.Combine(LocalFilePaths.Normalize(directory,null),framework+"-2026.pdf");} private string SourceHash=>framework=="SKR03"?SupportedSha256:Skr04Sha256; private readonly string path; public const string SupportedSha256="FA93F12A1A520DDDC81FD0CEC5179A116C885CDEA4A867DE1BD457B57CE8CBBF";
 public const string Skr04Sha256="50AE33016C8CF717FC0615DBEEA727AF612ED9D0BDADD7BD44DE752F76266518"; public string OriginalPath=>path;
 /// <summary>
 /// Returns null when no stored copy exists; an existing copy is re-hashed and re-parsed on every
 /// load.
 /// </summary>
 public async Task<Skr03Catalog?> LoadAsync(CancellationToken ct)=>File.Exists(path) ? await InspectAsync(path,ct) : null;
 public async Task<Skr03Catalog> InspectAsync(string source,CancellationToken ct){var b=await ReadAsync(source,ct);return await InspectBytesAsync(b,ct);}
 /// <summary>
 /// The size bound (100 to 20,971,520 bytes) is checked before allocating, which also keeps the int
 /// cast in range; the hash must equal SourceHash exactly.
 /// </summary>
 private async Task<byte[]> ReadAsync(string source,CancellationToken ct){source=LocalFilePaths.Normalize(source,".pdf");await using var file=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);var size=file.Length;if(size is < 100 or > 20_971_520)throw new InvalidDataException("Kontenrahmen-PDF muss zwischen 100 Byte und 20 MiB groß sein.");var bytes=new byte[(int)file.Length];await file.ReadExactlyAsync(bytes,ct);if(ConfigurationJson.Hash(bytes)!=SourceHash)throw new InvalidDataException("Für "+framework+" wird ausschließlich die unveränderte passende DATEV-Original-PDF 2026 (40 Seiten) unterstützt. Anderer Kontenrahmen, anderes Jahr, Scan oder bearbeitete PDFs werden nicht übernommen.");return bytes;}
 private async Task<Skr03Catalog> InspectBytesAsync(byte[] bytes,CancellationToken ct){
  // Both Accepted and Completed must be set, otherwise nothing is parsed.
  var printed=await engine.RunAsync("chart-text",bytes,ct);if(!printed.Accepted||!printed.Completed)throw new InvalidDataException("Die Kontenrahmen-PDF konnte nicht vollständig gelesen werden.");
  // DTDs are prohibited, no resolver is used, and the document is capped at 12,582,912 characters.
  using var report=new MemoryStream(printed.Report,false);using var reader=XmlReader.Create(report,new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=12_582_912});var document=XDocument.Load(reader);
  // Taking 400,001 elements lets the count stop early once the 400,000 limit is exceeded.
  if(document.Root?.Name!="pages"||document.Descendants().Take(400_001).Count()>400_000||document.DescendantNodes().OfType<XProcessingInstruction>().Any())throw new InvalidDataException("Ungültiger SKR03-Textlauf.");
  // Exactly 40 page elements are required.
  if(document.Root?.Elements("p").Count()!=40)throw new InvalidDataException("Unvollständiger SKR03-Textlauf.");var accounts=Parse(document,framework);
  // Fixed totals and known bank and cash names act as a final gate, so a parse that drifted by
  // even one row is rejected.
  if(framework=="SKR03"&&(accounts.Count!=5376||accounts.Count(x=>x.Reserved)!=1237||accounts.SingleOrDefault(x=>x.Number=="1200")?.Name!="Bank"||accounts.SingleOrDefault(x=>x.Number=="1000")?.Name!="Kasse")||
      framework=="SKR04"&&(accounts.Count!=4791||accounts.Count(x=>x.Reserved)!=1470||accounts.SingleOrDefault(x=>x.Number=="1800")?.Name!="Bank"||accounts.SingleOrDefault(x=>x.Number=="1600")?.Name!="Kasse"))
   throw new InvalidDataException("Die vollständige "+framework+"-Auswertung ist fehlgeschlagen. Es wurde kein Kontenrahmen übernommen.");return new(2026,SourceHash,accounts,framework);}
 /// <summary>Kopiert die hash-geprüfte Original-PDF unverändert in einen bestätigten Speicherort.</summary>
 public async Task<Skr03Catalog> ImportAsync(string source,CancellationToken ct){var bytes=await ReadAsync(source,ct);var catalog=await InspectBytesAsync(bytes,ct);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  // If the target already exists, it is only re-read so its size and hash are verified, and it is
  // not rewritten; the returned catalog comes from the source bytes.
  if(File.Exists(path)){await ReadAsync(path,ct);return catalog;}var staging=path+"."+Guid.NewGuid().ToString("N")+".pending";
  // Writing to a unique CreateNew staging file and flushing to disk before File.Move means the
  // target only appears complete; cancellation is checked before the move, and the finally block
  // removes any leftover staging file.
  try{await using(var file=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await file.WriteAsync(bytes,ct);await file.FlushAsync(ct);file.Flush(true);}ct.ThrowIfCancellationRequested();File.Move(staging,path);}
  finally{if(File.Exists(staging))File.Delete(staging);}return catalog;}
 public static IReadOnlyList<Skr03Account> Parse(XDocument document,string framework="SKR03"){
  if(framework!="SKR03"&&framework!="SKR04")throw new ArgumentException("Nicht unterstützter Kontenrahmen.");var accounts=new List<Skr03Account>();
  // Pages numbered above 36 are skipped.
  foreach(var page in document.Root?.Elements("p")??[]){var number=int.Parse(page.Attribute("n")!.Value,CultureInfo.InvariantCulture);if(number>36)continue;
   // Each glyph takes x, y and w from its attributes, with width defaulting to 0.
   var glyphs=page.Elements("t").Select(x=>new Glyph(int.Parse(x.Attribute("x")!.Value,CultureInfo.InvariantCulture),int.Parse(x.Attribute("y")!.Value,CultureInfo.InvariantCulture),int.Parse(x.Attribute("w")?.Value??"0",CultureInfo.InvariantCulture),x.Value)).ToArray();
   // Gerade/ungerade Seiten besitzen verschiedene Ziffern- und Textspalten.
   foreach(var expected in number%2==1?new[]{19500,19500+24000}:new[]{16800,16800+24000}){
    // SKR04 shifts by 650 from page 7 on and in the right column of page 6, e.g. SKR04 page 8 left
    // column: 16800+650=17450.
    var columnX=expected+("SKR04"==framework&&(number>=7||(number==6&&expected>30000))?650:0);
    // Die Kontenspalte richtet sich nach dem Median der Ziffernpositionen nahe der erwarteten x-Position.
    var digitXs=glyphs.Where(x=>x.X>=columnX-150&&x.X<columnX+350&&x.Text.Length>0&&char.IsDigit(x.Text[0])).Select(x=>x.X).Order().ToArray();
    // The median is taken as digitXs[Length/2], e.g. index 2 of five positions; with no digits the
    // expected column is used.
    var start=digitXs.Length==0?columnX:digitXs[digitXs.Length/2];
    // Glyphs outside y 10000 to 77000 are dropped.
    var columnGlyphs=glyphs.Where(x=>x.X>=start-2300&&x.X<start+16700&&x.Y>10000&&x.Y<77000).ToArray();
    Skr03Account? previous=null;int previousY=0;
    // Rows are buckets of (Y+25)/50, so Y from 12025 to 12074 all land in row 241.
    foreach(var row in columnGlyphs.GroupBy(x=>(x.Y+25)/50).OrderBy(x=>x.Key)){var ordered=row.OrderBy(x=>x.X).ToArray();
     // With words set, a space is inserted when the gap from the previous glyph's right edge
     // exceeds 100.
     string Part(int from,int to,bool words=true){var text=new StringBuilder();Glyph?p=null;foreach(var x in ordered.Where(x=>x.X>=from&&x.X<to)){if(words&&p is not null&&x.X-p.X-p.Width>100&&text.Length>0&&!char.IsWhiteSpace(text[^1]))text.Append(' ');text.Append(x.Text);p=x;}return text.ToString().Trim();}
     // Bands relative to start are: marks [-2300,-150), number [-150,1600), name [1600,16700).
     var numberText=Part(start-150,start+1600,false).Replace(" ","");var name=Part(start+1600,start+16700);var marks=Part(start-2300,start-150,false).Replace(" ","");
     // Matches a leading dash with one to four digits, marking a range end for the row above.
     var range=Regex.Match(Part(start-800,start+3500,false),@"^[-–]\s*([0-9]{1,4})(?![0-9])",RegexOptions.CultureInvariant);
     if((numberText.Length>0||name.Length>0)){
     // A range row extends the previous account only when it lies less than 1100 below it.
     if(range.Success&&previous is not null&&ordered[0].Y-previousY<1100){
      var higher=range.Groups[1].Value;var tail=ordered.Where(x=>x.X>=start-150&&x.Text.Any(char.IsDigit)).Take(higher.Length).Last();
      name=Part(Math.Max(start+1600,tail.X+tail.Width+20),start+16700);
      // The end keeps the leading digits of the start, e.g. 4000 with "99" gives "4099"; an end
      // sorting before the start is rejected.
      var end=string.Concat(previous.Number.AsSpan(0,4-higher.Length),higher);
      if(string.CompareOrdinal(end,previous.Number)<0)throw new InvalidDataException("Ungültiger SKR03-Kontenbereich.");
      previous=previous with{RangeEnd=end};
      // Text on the range row is appended only for non-reserved accounts; a trailing soft hyphen
      // joins the words without a space.
      if(name.Length>0&&!previous.Reserved)previous=previous with{Name=previous.Name.EndsWith('\u00AD')?previous.Name[..^1]+name:previous.Name+" "+name};accounts[^1]=previous;previousY=ordered[0].Y;continue;
     }
     // A new account needs exactly four digits other than 0000, and marks that are not "M" or "V",
     // do not start with "KU", and contain no digit or dash.
     if(Regex.IsMatch(numberText,@"^[0-9]{4}$",RegexOptions.CultureInvariant)&&numberText!="0000"&&!marks.StartsWith("KU",StringComparison.Ordinal)&&marks!="M"&&marks!="V"&&!marks.Any(char.IsDigit)&&!marks.Contains('-')&&!Regex.IsMatch(name,@"^[-–]\s*[0-9]",RegexOptions.CultureInvariant)){
      // Marks "R" flag a reserved account, which gets placeholder text when it has no name.
      bool reserved=marks=="R";previous=new(numberText,name.Length==0&&reserved?"R-Konto – siehe Original":name,marks,number,reserved,null);accounts.Add(previous);previousY=ordered[0].Y;continue;
     }
     // Continuation lines must lie less than 1050 below the previous row and start before
     // start+2400.
     if(previous is not null&&!previous.Reserved&&numberText.Length==0&&name.Length>0&&ordered[0].Y-previousY<1050){
      var firstTextX=ordered.Where(x=>x.X>=start+1600).Select(x=>(int?)x.X).FirstOrDefault();
      if(firstTextX is {} textX&&textX<start+2400){previous=previous with{Name=previous.Name.EndsWith('\u0002')||previous.Name.EndsWith('\u00AD')?previous.Name[..^1]+name:previous.Name+" "+name};accounts[^1]=previous;previousY=ordered[0].Y;}
     }}
    }
   }
  }
  var all=accounts.SelectMany(x=>Enumerable.Range(int.Parse(x.Number,CultureInfo.InvariantCulture),int.Parse(x.RangeEnd??x.Number,CultureInfo.InvariantCulture)-int.Parse(x.Number,CultureInfo.InvariantCulture)+1).Select(n=>x with{Number=n.ToString("D4",CultureInfo.InvariantCulture),Name=x.Name.Replace("\u0002","").Replace("\u00AD","").Trim().Normalize(NormalizationForm.FormC),RangeEnd=null})).ToArray();
  // The error lists at most ten duplicated numbers, each with its source pages.
  if(all.Select(x=>x.Number).Distinct(StringComparer.Ordinal).Count()!=all.Length)throw new InvalidDataException("Doppelte Kontonummern in der Kontenrahmen-Auswertung: "+string.Join(", ",all.GroupBy(x=>x.Number).Where(x=>x.Count()>1).Take(10).Select(x=>x.Key+" (PDF-Seiten "+string.Join("/",x.Select(r=>r.Page))+")")));
  // For four-digit numbers, ordinal order equals numeric order.
  return Array.AsReadOnly(all.OrderBy(x=>x.Number,StringComparer.Ordinal).ToArray());
 }
 /// <summary>
 /// The bank and cash numbers match those checked after parsing.
 /// </summary>
 private bool IsBankAccount(Skr03Account x)=>x.Number==(framework=="SKR03"?"1200":"1800");
 private bool IsCashAccount(Skr03Account x)=>x.Number==(framework=="SKR03"?"1000":"1600"); private readonly ILocalEInvoiceEngine engine;
 /// <summary>
 /// Position, width from the w attribute, and text of one glyph from the engine report.
 /// </summary>
 private sealed record Glyph(int X,int Y,int Width,string Text);
}
