/*
 * Builds a German A4 payment-reminder PDF from a DunningInput with MigraDocCore and returns its
 * bytes, and writes PDF or HTML output to new local files. Render picks the template for the
 * requested stage, adds sender, recipient, heading, body, an invoice summary table, payment
 * instructions and a page footer through the local helper P, then renders and saves to memory. All
 * of this runs under the lock shared with LocalPdfFonts, so font setup and rendering are
 * serialized. LocalDunningFiles refuses to overwrite an existing file.
 */
using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Dunning;
using RenmeVik.Infrastructure.Documents;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using System.Globalization;
using System.IO;
using System.Text;
namespace RenmeVik.Infrastructure.Dunning;
/// <summary>
/// Single throws unless exactly one template matches the request stage.
/// </summary>
public static class DunningPdfRenderer { public const int Version = 1; private static readonly object Sync = LocalPdfFonts.Sync; public static byte[] Render(DunningInput input) { lock (Sync) {LocalPdfFonts.Initialize();var item = input.Item; var request = input.Request; var s = input.Settings; var t = s.Templates.Single(x=>x.Stage==request.Stage); var p = item.Recipient.Profile;
// The subject carries the same document number as the body line below.
var doc=new Document(); doc.Info.Title = t.Title + " · " + item.Number; doc.Info.Author = s.Sender; doc.Info.Subject = "Lokales Mahndokument · " + DunningRenderer.Number(request);
var st = doc.Styles["Normal"]!; st.Font.Name="MelteVio Sans"; st.Font.Size=Unit.FromPoint(10.5); st.Font.Color=new Color(23,43,58); st.ParagraphFormat.SpaceAfter=Unit.FromPoint(7); st.ParagraphFormat.LineSpacingRule=LineSpacingRule.Multiple; st.ParagraphFormat.LineSpacing=1.15;
// The VAT line is added only when VatId is set, and the contact line only when it is non-empty.
var sec=doc.AddSection(); sec.PageSetup.PageFormat=PageFormat.A4; sec.PageSetup.TopMargin=Unit.FromMillimeter(20); sec.PageSetup.BottomMargin=Unit.FromMillimeter(22); sec.PageSetup.LeftMargin=Unit.FromMillimeter(20); sec.PageSetup.RightMargin=Unit.FromMillimeter(20); sec.PageSetup.FooterDistance=Unit.FromMillimeter(10); P(s.Sender,1,true); P(s.Address,3); if(s.VatId is not null) P(RenmeVik.Domain.Partners.VatIdentity.Line(s.VatId),3); if(s.Contact.Length>0) P(s.Contact,12);
// Postal code and city are trimmed together, so if both are empty the line becomes empty and is
// dropped with the other empty recipient fields.
P(string.Join("\n",new[]{p.Name,p.Contact,p.Street,(p.PostalCode+" "+p.City).Trim(),p.Country,RenmeVik.Domain.Partners.VatIdentity.Line(p.VatId)}.Where(x=>x.Length>0)),14); P($"Dokument {DunningRenderer.Number(request)} · {request.Date:dd.MM.yyyy} · lokale Stufe {request.Stage}",14,false,8);
// KeepWithNext keeps the heading on the same page as the body that follows it.
var h=sec.AddParagraph(BreakLongTokens(t.Title)); h.Format.Font.Size=Unit.FromPoint(19); h.Format.Font.Bold=true; h.Format.SpaceAfter=Unit.FromPoint(12); h.Format.KeepWithNext=true; P(t.Body,12);
(string l,string v)[] rows={("Rechnung",item.Number),("Rechnungsdatum",item.InvoiceDate.ToString("dd.MM.yyyy")),("Ursprüngliche Fälligkeit",item.DueDate.ToString("dd.MM.yyyy")),("Rechnungsbetrag",Money(item.Gross)),("Zugeordnete Zahlungen",Money(item.Paid)),("Zugeordnetes Skonto",Money(item.Discount)),("Verrechnete Rechnungskorrekturen",Money(item.Offset)),("Offener Rechnungsbetrag",Money(item.Remaining)),("Erfasster Zahlungsstand",request.Date.ToString("dd.MM.yyyy")),("Bitte zahlen bis",request.Deadline.ToString("dd.MM.yyyy"))};
var tb=sec.AddTable(); tb.Borders.Width=Unit.FromPoint(.5); tb.Borders.Color=new Color(186,200,210); tb.AddColumn(Unit.FromMillimeter(95)); tb.AddColumn(Unit.FromMillimeter(75));
// The highlighted row is found by comparing label text, so renaming the open-amount label loses
// its bold and shading. KeepWith of 9 keeps all ten rows together on one page.
foreach(var (l,v) in rows){var row=tb.AddRow(); row.TopPadding=Unit.FromPoint(4); row.BottomPadding=Unit.FromPoint(4); row.Cells[0].AddParagraph(l); row.Cells[1].AddParagraph(BreakLongTokens(v)); if(l=="Offener Rechnungsbetrag"){row.Format.Font.Bold=true;row.Shading.Color=new Color(238,243,246);}} tb.Rows[0].KeepWith=rows.Length-1;
// Splitting an empty string gives one empty piece, so this adds a blank spacer paragraph with 4 pt
// after.
P("",4); P(s.PaymentInstructions,10); P("Sollten sich Zahlung und dieses Schreiben überschnitten haben, prüfen Sie bitte den Zahlungsstand und teilen Sie uns Abweichungen mit.",7);
// The footer prints "Seite X von Y" using page and page-count fields.
var f=sec.Footers.Primary.AddParagraph(); f.Format.Font.Size=Unit.FromPoint(8); f.AddText("Lokal erzeugt · kein Versand durch AlvaVan · Seite "); f.AddPageField(); f.AddText(" von "); f.AddNumPagesField();
// The metadata dates come from the request date, not the clock. True writes Unicode text, so the
// zero-width spaces from BreakLongTokens keep their own glyph.
var r=new PdfDocumentRenderer(true){Document=doc}; r.RenderDocument(); r.PdfDocument.Info.CreationDate=request.Date.ToDateTime(TimeOnly.MinValue); r.PdfDocument.Info.ModificationDate=r.PdfDocument.Info.CreationDate; using var ms=new MemoryStream(); r.PdfDocument.Save(ms,false); return ms.ToArray();
    // Each line becomes its own paragraph, with 1 pt after it except the last, which gets after;
    // for example, "A\r\nB" gives A with 1 pt and B with after.
    void P(string text,double after=7,bool bold=false,double size=10.5){var pieces=text.Replace("\r\n","\n").Replace('\r','\n').Split('\n'); for(var i=0;i<pieces.Length;i++){var para=sec.AddParagraph(BreakLongTokens(pieces[i])); para.Format.SpaceAfter=Unit.FromPoint(i==pieces.Length-1?after:1); para.Format.Font.Bold=bold; para.Format.Font.Size=size; para.Format.KeepTogether=false;}}}
    // The de-DE N2 format gives, for example, 1234.5 as "1.234,50 EUR".
    string Money(decimal amount)=>amount.ToString("N2",CultureInfo.GetCultureInfo("de-DE"))+" EUR";}
    /// <summary>
    /// Inserts a zero-width space after every 32 consecutive non-whitespace chars, and whitespace
    /// resets the count; a 70-char run gets breaks after chars 32 and 64.
    /// </summary>
    static string BreakLongTokens(string text){var b=new StringBuilder(); var n=0; foreach(var ch in text){n=char.IsWhiteSpace(ch)?0:n+1;b.Append(ch); if(n==32){b.Append('\u200B');n=0;}}return b.ToString();}}
/// <summary>
/// The path is resolved to full form, must end in .pdf, and must not start with a double backslash.
/// CreateNew throws if the file already exists.
/// </summary>
public sealed class LocalDunningFiles : IDunningFiles, IDunningPdfFiles { public async Task WritePdfNewAsync(string path,ReadOnlyMemory<byte> content,CancellationToken ct){path=Path.GetFullPath(path); if(!Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase)||path.StartsWith(@"\\",StringComparison.Ordinal))throw new ArgumentException("Lokalen neuen PDF-Dateinamen wählen."); await using var s=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None); await s.WriteAsync(content,ct); await s.FlushAsync(ct);}
/// <summary>
/// The encoder writes no BOM and throws on invalid UTF-16, such as a lone surrogate.
/// </summary>
public async Task WriteNewAsync(string path,string html,CancellationToken ct){path=Path.GetFullPath(path); if(!Path.GetExtension(path).Equals(".html",StringComparison.OrdinalIgnoreCase)||path.StartsWith(@"\\",StringComparison.Ordinal))throw new ArgumentException("Lokalen neuen HTML-Dateinamen wählen."); await using var s=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None); var bytes=new UTF8Encoding(false,true).GetBytes(html); await s.WriteAsync(bytes,ct); await s.FlushAsync(ct);} }
