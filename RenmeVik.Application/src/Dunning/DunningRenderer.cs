/*
 * Builds a dunning letter from one input as plain text and as a standalone HTML page, and checks
 * whether a stored text and HTML equal a fresh rendering. Both outputs hold the same parts, each
 * built once in RenderWithStatus: the sender block, the recipient address, a descriptor, the
 * template title and body, the invoice facts, the payment instructions and a footer status. Render
 * always uses the current status line, while MatchesStored also tries three other footer strings.
 */
using System.Globalization;
using RenmeVik.Domain.Dunning;
using RenmeVik.Domain.Partners;
namespace RenmeVik.Application.Dunning;
public static class DunningRenderer
{
    public const string Status="Lokal erzeugt · kein Versand durch GDesk";
    /// <summary>
    /// MAH-, then the request date as yyyyMMdd, a hyphen, then the request id as 32 hex digits
    /// without hyphens.
    /// </summary>
    public static string Number(DunningRequest r)=>$"MAH-{r.Date:yyyyMMdd}-{r.Id:N}";
    public static (string Text,string Html) Render(DunningInput input)=>RenderWithStatus(input,Status);
    public static bool MatchesStored(DunningInput input,string text,string html)
    {
        string[] legacy=["Lokal erzeugt · kein Versand durch MelteVio","Lokal erzeugt · kein Versand durch RenmeViks","Lokal erzeugt · kein Versand durch RenmeVik"];
        // The current status is tried first. A match needs both the text and the HTML to be equal
        // under the same candidate, so any change to the wording or markup in RenderWithStatus
        // makes stored letters stop matching.
        foreach(string candidate in legacy.Prepend(Status))
        {
            (string expectedText,string expectedHtml)=RenderWithStatus(input,candidate);
            if(expectedText==text&&expectedHtml==html)return true;
        }
        return false;
    }
    static (string, string) RenderWithStatus(DunningInput input,string status)
    {
        // Single throws unless exactly one template has the request's stage.
        var c=input.Item;var r=input.Request;var settings=input.Settings;var template=settings.Templates.Single(x=>x.Stage==r.Stage);
        // Uses German grouping and two decimals, so 1234.5 becomes 1.234,50 EUR.
        string Money(decimal value)=>value.ToString("N2",CultureInfo.GetCultureInfo("de-DE"))+" EUR";
        var profile=c.Recipient.Profile;
        // Empty lines are dropped. Postal code and city are trimmed, so when both are empty their
        // joined line is empty too and is dropped.
        var address=string.Join("\n",new[]{profile.Name,profile.Contact,profile.Street,(profile.PostalCode+" "+profile.City).Trim(),profile.Country,VatIdentity.Line(profile.VatId)}.Where(x=>x.Length>0));
        string Enc(string x)=>System.Net.WebUtility.HtmlEncode(x);
        static string Pre(string x)=>"<div class=\"pre\">"+System.Net.WebUtility.HtmlEncode(x)+"</div>";
        string facts=$"Rechnung: {c.Number}\nRechnungsdatum: {c.InvoiceDate:dd.MM.yyyy}\nUrsprüngliche Fälligkeit: {c.DueDate:dd.MM.yyyy}\nRechnungsbetrag: {Money(c.Gross)}\nZugeordnete Zahlungen: {Money(c.Paid)}\nZugeordnetes Skonto: {Money(c.Discount)}\nVerrechnete Rechnungskorrekturen: {Money(c.Offset)}\nOffener Rechnungsbetrag: {Money(c.Remaining)}\nErfasster Zahlungsstand: {r.Date:dd.MM.yyyy}\nBitte zahlen bis: {r.Deadline:dd.MM.yyyy}";
        string descriptor=$"Dokument {Number(r)} · {r.Date:dd.MM.yyyy} · lokale Stufe {r.Stage}";
        // The sender VAT line is added only when a VAT id is set.
        string senderAddress=settings.Address+(settings.VatId==null?"":"\n"+VatIdentity.Line(settings.VatId));
        string text=$"{settings.Sender}\n{senderAddress}\n{settings.Contact}\n\n{address}\n\n{descriptor}\n\n{template.Title}\n\n{template.Body}\n\n{facts}\n\n{settings.PaymentInstructions}\n\nSollten sich Zahlung und dieses Schreiben überschnitten haben, prüfen Sie bitte den Zahlungsstand und teilen Sie uns Abweichungen mit.\n\n{status}";
        // Every inserted value is HTML-encoded, and the pre-wrap class keeps its line breaks. The
        // Content-Security-Policy allows only inline styles, so the page loads nothing else and
        // runs no script.
        string html="<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\"><title>"+Enc(template.Title+" · "+c.Number)+"</title><style>@page{size:A4;margin:20mm}body{font:12pt/1.45 'Segoe UI',Arial,sans-serif;color:#172b3a;max-width:175mm;margin:24px auto;padding:16px}.pre{white-space:pre-wrap;overflow-wrap:anywhere;margin:12px 0}h1{font-size:20pt;margin-top:24px}small{color:#52636f}.facts{border:1px solid #bac8d2;padding:12px;break-inside:avoid}footer{font-size:9pt;margin-top:24px;border-top:1px solid #bac8d2;padding-top:8px}@media print{body{margin:0;padding:0}}</style></head><body><header>"+Pre(settings.Sender+"\n"+senderAddress+"\n"+settings.Contact)+"</header><section>"+Pre(address)+"</section><small>"+Enc(descriptor)+"</small><h1>"+Enc(template.Title)+"</h1>"+Pre(template.Body)+"<section class=\"facts\">"+Pre(facts)+"</section>"+Pre(settings.PaymentInstructions)+Pre("Sollten sich Zahlung und dieses Schreiben überschnitten haben, prüfen Sie bitte den Zahlungsstand und teilen Sie uns Abweichungen mit.")+"<footer>"+Enc(status)+"</footer></body></html>";
        return(text,html);
    }
}
