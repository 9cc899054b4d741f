using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using PdfSharpCore.Pdf;

namespace RenmeVik.Infrastructure.Documents;

/// <summary>
/// PdfSharpCore has no PDF/A switch. A document is marked PDF/A-3b the way the standard asks: XMP
/// metadata in the catalog that names part 3 and conformance B and repeats the Info entries, and an
/// OutputIntent whose output profile is an sRGB ICC profile, since all colours are device RGB.
/// </summary>
internal static class PdfA
{
    internal static void SetPdfA(this PdfDocument document)
    {
        var info = document.Info;
        // Save fills an empty Producer and Creator with this text and keeps a Producer that starts
        // with "PDFsharp", so fixing both now lets the XMP repeat what the Info dictionary will hold.
        var producer = PdfSharpCore.ProductVersionInfo.Producer;
        info.Elements.SetString("/Producer", producer);
        if (info.Creator.Length == 0) info.Creator = producer;
        XNamespace x = "adobe:ns:meta/", rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", id = "http://www.aiim.org/pdfa/ns/id/",
            dc = "http://purl.org/dc/elements/1.1/", pdf = "http://ns.adobe.com/pdf/1.3/", xmp = "http://ns.adobe.com/xap/1.0/";
        XElement Alt(XName name, string text) => new(name, new XElement(rdf + "Alt", new XElement(rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), text)));
        var description = new XElement(rdf + "Description", new XAttribute(rdf + "about", ""),
            new XAttribute(XNamespace.Xmlns + "pdfaid", id), new XAttribute(XNamespace.Xmlns + "dc", dc), new XAttribute(XNamespace.Xmlns + "pdf", pdf), new XAttribute(XNamespace.Xmlns + "xmp", xmp),
            new XElement(id + "part", "3"), new XElement(id + "conformance", "B"), new XElement(dc + "format", "application/pdf"),
            new XElement(pdf + "Producer", producer), new XElement(xmp + "CreatorTool", info.Creator), new XElement(xmp + "CreateDate", XmpDate(info.CreationDate)));
        if (info.Title.Length > 0) description.Add(Alt(dc + "title", info.Title));
        if (info.Author.Length > 0) description.Add(new XElement(dc + "creator", new XElement(rdf + "Seq", new XElement(rdf + "li", info.Author))));
        if (info.Subject.Length > 0) description.Add(Alt(dc + "description", info.Subject));
        if (info.Keywords.Length > 0) description.Add(new XElement(pdf + "Keywords", info.Keywords));
        if (info.Elements.ContainsKey("/ModDate")) description.Add(new XElement(xmp + "ModifyDate", XmpDate(info.ModificationDate)));
        var packet = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
            + new XElement(x + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", x), new XElement(rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", rdf), description)).ToString(SaveOptions.DisableFormatting)
            + "\n<?xpacket end=\"w\"?>";
        // PDF/A forbids a filter on the metadata stream, so it is added uncompressed.
        var metadata = new PdfDictionary(document);
        metadata.Elements.SetName("/Type", "/Metadata");
        metadata.Elements.SetName("/Subtype", "/XML");
        metadata.CreateStream(new UTF8Encoding(false).GetBytes(packet));
        document.Internals.AddObject(metadata);
        document.Internals.Catalog.Elements.SetReference("/Metadata", metadata);
        var profile = new PdfDictionary(document);
        profile.Elements.SetInteger("/N", 3);
        profile.CreateStream(SrgbProfile());
        document.Internals.AddObject(profile);
        var intent = new PdfDictionary(document);
        intent.Elements.SetName("/Type", "/OutputIntent");
        intent.Elements.SetName("/S", "/GTS_PDFA1");
        intent.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
        intent.Elements.SetString("/Info", "sRGB IEC61966-2.1");
        intent.Elements.SetReference("/DestOutputProfile", profile);
        document.Internals.Catalog.Elements["/OutputIntents"] = new PdfArray(document, intent);
        // PDF/A asks every CIDFontType2 font to name its CID-to-glyph map. PdfSharpCore writes glyph
        // numbers as CIDs and leaves the default Identity map unnamed.
        foreach (var font in document.Internals.GetAllObjects().OfType<PdfDictionary>().Where(x => x.Elements.GetName("/Subtype") == "/CIDFontType2"))
            font.Elements.SetName("/CIDToGIDMap", "/Identity");
    }

    /// <summary>
    /// The Info dictionary writes dates with the local UTC offset, so the XMP date uses the same
    /// offset and both name the same second.
    /// </summary>
    private static string XmpDate(DateTime value) => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(value)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// An ICC 2.1 display profile for sRGB: D50 white, the D50-adapted sRGB primaries and the sRGB
    /// tone curve in 1024 steps for each of the three channels.
    /// </summary>
    private static byte[] SrgbProfile()
    {
        static byte[] Text(string type, string text, int tail) => [.. Encoding.ASCII.GetBytes(type), 0, 0, 0, 0, .. type == "desc" ? BigEndian(text.Length + 1) : [], .. Encoding.ASCII.GetBytes(text), 0, .. new byte[tail]];
        static byte[] Xyz(double x, double y, double z) => [.. "XYZ "u8, 0, 0, 0, 0, .. BigEndian((int)Math.Round(x * 65536)), .. BigEndian((int)Math.Round(y * 65536)), .. BigEndian((int)Math.Round(z * 65536))];
        static byte[] BigEndian(int value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, value); return bytes; }
        var curve = new List<byte>([.. "curv"u8, 0, 0, 0, 0, .. BigEndian(1024)]);
        for (var i = 0; i < 1024; i++)
        {
            var v = i / 1023.0;
            var linear = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            var step = (ushort)Math.Round(linear * 65535);
            curve.Add((byte)(step >> 8)); curve.Add((byte)step);
        }
        // A textDescription ends in an empty Unicode and ScriptCode part: 4 + 4 + 2 + 1 + 67 bytes.
        (string Tag, byte[] Data)[] tags =
        [
            ("desc", Text("desc", "sRGB IEC61966-2.1", 78)), ("cprt", Text("text", "No copyright, use freely", 0)),
            ("wtpt", Xyz(0.9642, 1.0, 0.8249)), ("rXYZ", Xyz(0.4360747, 0.2225045, 0.0139322)),
            ("gXYZ", Xyz(0.3850649, 0.7168786, 0.0971045)), ("bXYZ", Xyz(0.1430804, 0.0606169, 0.7141733)),
            ("rTRC", [.. curve]), ("gTRC", [.. curve]), ("bTRC", [.. curve]),
        ];
        var table = new List<byte>(BigEndian(tags.Length));
        var data = new List<byte>();
        var offset = 128 + 4 + 12 * tags.Length;
        foreach (var (tag, bytes) in tags)
        {
            table.AddRange([.. Encoding.ASCII.GetBytes(tag), .. BigEndian(offset + data.Count), .. BigEndian(bytes.Length)]);
            data.AddRange(bytes);
            while (data.Count % 4 != 0) data.Add(0);
        }
        var header = new byte[128];
        BinaryPrimitives.WriteInt32BigEndian(header, offset + data.Count);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), 0x02100000);
        "mntrRGB XYZ "u8.CopyTo(header.AsSpan(12));
        // Creation date 2026-01-01 00:00:00, fixed so equal documents give equal profiles.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(24), 2026); BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(26), 1); BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(28), 1);
        "acsp"u8.CopyTo(header.AsSpan(36));
        Xyz(0.9642, 1.0, 0.8249).AsSpan(8).CopyTo(header.AsSpan(68));
        return [.. header, .. table, .. data];
    }
}
