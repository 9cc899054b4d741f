using System.Globalization;
using System.Text;
using RenmeVik.Domain.Datev;

namespace RenmeVik.Infrastructure.Datev;

/// <summary>
/// Writes the DATEV booking batch EXTF 700/21/13 (file EXTF_Buchungsstapel.csv): the 31-field
/// header line, the line of the 125 column names, then one line per row, so row i is line i + 3.
/// Windows-1252 with CRLF; a character outside Windows-1252 throws EncoderFallbackException and is
/// never replaced. Everything comes from the arguments, so equal input gives equal bytes.
/// </summary>
public static class DatevCsv
{
    private const string Columns = "Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;WKZ Umsatz;Kurs;Basis-Umsatz;WKZ Basis-Umsatz;Konto;Gegenkonto (ohne BU-Schlüssel);BU-Schlüssel;Belegdatum;Belegfeld 1;Belegfeld 2;Skonto;Buchungstext;Postensperre;Diverse Adressnummer;Geschäftspartnerbank;Sachverhalt;Zinssperre;Beleglink;Beleginfo - Art 1;Beleginfo - Inhalt 1;Beleginfo - Art 2;Beleginfo - Inhalt 2;Beleginfo - Art 3;Beleginfo - Inhalt 3;Beleginfo - Art 4;Beleginfo - Inhalt 4;Beleginfo - Art 5;Beleginfo - Inhalt 5;Beleginfo - Art 6;Beleginfo - Inhalt 6;Beleginfo - Art 7;Beleginfo - Inhalt 7;Beleginfo - Art 8;Beleginfo - Inhalt 8;KOST1 - Kostenstelle;KOST2 - Kostenstelle;Kost-Menge;EU-Land u. UStID (Bestimmung);EU-Steuersatz (Bestimmung);Abw. Versteuerungsart;Sachverhalt L+L;Funktionsergänzung L+L;BU 49 Hauptfunktionstyp;BU 49 Hauptfunktionsnummer;BU 49 Funktionsergänzung;Zusatzinformation - Art 1;Zusatzinformation- Inhalt 1;Zusatzinformation - Art 2;Zusatzinformation- Inhalt 2;Zusatzinformation - Art 3;Zusatzinformation- Inhalt 3;Zusatzinformation - Art 4;Zusatzinformation- Inhalt 4;Zusatzinformation - Art 5;Zusatzinformation- Inhalt 5;Zusatzinformation - Art 6;Zusatzinformation- Inhalt 6;Zusatzinformation - Art 7;Zusatzinformation- Inhalt 7;Zusatzinformation - Art 8;Zusatzinformation- Inhalt 8;Zusatzinformation - Art 9;Zusatzinformation- Inhalt 9;Zusatzinformation - Art 10;Zusatzinformation- Inhalt 10;Zusatzinformation - Art 11;Zusatzinformation- Inhalt 11;Zusatzinformation - Art 12;Zusatzinformation- Inhalt 12;Zusatzinformation - Art 13;Zusatzinformation- Inhalt 13;Zusatzinformation - Art 14;Zusatzinformation- Inhalt 14;Zusatzinformation - Art 15;Zusatzinformation- Inhalt 15;Zusatzinformation - Art 16;Zusatzinformation- Inhalt 16;Zusatzinformation - Art 17;Zusatzinformation- Inhalt 17;Zusatzinformation - Art 18;Zusatzinformation- Inhalt 18;Zusatzinformation - Art 19;Zusatzinformation- Inhalt 19;Zusatzinformation - Art 20;Zusatzinformation- Inhalt 20;Stück;Gewicht;Zahlweise;Forderungsart;Veranlagungsjahr;Zugeordnete Fälligkeit;Skontotyp;Auftragsnummer;Buchungstyp;USt-Schlüssel (Anzahlungen);EU-Land (Anzahlungen);Sachverhalt L+L (Anzahlungen);EU-Steuersatz (Anzahlungen);Erlöskonto (Anzahlungen);Herkunft-Kz;Buchungs GUID;KOST-Datum;SEPA-Mandatsreferenz;Skontosperre;Gesellschaftername;Beteiligtennummer;Identifikationsnummer;Zeichnernummer;Postensperre bis;Bezeichnung SoBil-Sachverhalt;Kennzeichen SoBil-Buchung;Festschreibung;Leistungsdatum;Datum Zuord. Steuerperiode;Fälligkeit;Generalumkehr (GU);Steuersatz;Land;Abrechnungsreferenz;BVV-Position;EU-Land u. UStID (Ursprung);EU-Steuersatz (Ursprung);Abw. Skontokonto";

    public static byte[] Create(DatevSettings settings, IReadOnlyList<DatevRow> rows, DateTime timestamp)
    {
        static string Date(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Header: created at (ms precision), origin "RE", booking type 1 (financial accounting),
        // purpose 0, Festschreibung 0 (the batch stays open in the target), currency EUR.
        var header = new[]
        {
            Text("EXTF"), "700", "21", Text("Buchungsstapel"), "13", timestamp.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture), "", Text("RE"), Text(""), Text(""),
            settings.Advisor.ToString(CultureInfo.InvariantCulture), settings.Client.ToString(CultureInfo.InvariantCulture), Date(settings.YearStart),
            settings.AccountLength.ToString(CultureInfo.InvariantCulture), Date(settings.From), Date(settings.Until), Text(settings.Label), Text(""),
            "1", "0", "0", Text("EUR"), "", Text(""), "", "", Text(""), "", "", Text(""), Text(""),
        };
        var lines = new List<string> { string.Join(";", header), Columns };
        var width = Columns.Split(';').Length;
        foreach (var row in rows)
        {
            var cells = new string[width];
            Array.Fill(cells, "");
            cells[0] = row.Amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            cells[1] = Text(row.Side);
            cells[6] = row.Account;
            cells[7] = row.CounterAccount;
            // A gross row with automatic tax leaves the key empty so DATEV's tax automation on the
            // target accounts applies; every other row switches it off with BU 0040.
            cells[8] = Text(row.AutomaticTax is null ? "0040" : "");
            cells[9] = row.Date.ToString("ddMM", CultureInfo.InvariantCulture);
            cells[10] = Text(row.Number ?? "");
            cells[13] = Text(row.Text ?? "");
            cells[117] = Text(row.GeneralReversal ? "1" : "0");
            lines.Add(string.Join(";", cells));
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        return encoding.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>Text fields are quoted, with inner quotes doubled.</summary>
    private static string Text(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
