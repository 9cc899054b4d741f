/*
 * Holds an uploaded source document as an immutable byte snapshot, together with its company, file
 * name, detected media type, SHA-256 hash and an optional link to a preceding document. Instances
 * come only from Create, which copies the caller's array before the private constructor checks the
 * ids, name, size and timestamp and then matches the extension against the content. The hash and
 * media type are computed once from that copy. CopyContent returns a fresh copy each time, so the
 * stored bytes never change afterwards.
 */
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
namespace RenmeVik.Domain.Documents;

/// <summary>Immutable source document.</summary>
public sealed class OriginalDocument
{
    /// <summary>
    /// Inclusive upper bound of 20 × 1024 × 1024 = 20,971,520 bytes.
    /// </summary>
    public const int MaximumBytes = 20 * 1024 * 1024;
    private readonly byte[] content;
    public Guid Id { get; }
    public Guid CompanyId { get; }
    public string FileName { get; }
    public string MediaType { get; }
    public string Sha256 { get; }
    public int ByteCount => this.content.Length;
    public DateTimeOffset CreatedAt { get; }
    public Guid? PreviousDocumentId { get; }

    private OriginalDocument(
        Guid id,
        Guid companyId,
        string name,
        byte[] bytes,
        DateTimeOffset created,
        Guid? previous)
    {
        // A null predecessor passes, because null is neither Guid.Empty nor equal to id; only an
        // empty or self-referencing predecessor is rejected.
        if (
            id == Guid.Empty || companyId == Guid.Empty
            || previous == Guid.Empty || previous == id)
            throw new DomainValidationException(
                "Beleg, Mandant und Vorgänger müssen gültig und verschieden sein.");
        // The last dot must come after the first character, so "a.pdf" passes and ".pdf" or "pdf"
        // fail; slashes, backslashes and colons are rejected, which keeps out directory and drive
        // prefixes.
        if (
            string.IsNullOrWhiteSpace(name) || name.Length > 240
            || name.LastIndexOf('.') <= 0
            || name.IndexOfAny(['/', '\\', ':']) >= 0
            || name.Any(char.IsControl)
        )
            throw new DomainValidationException(
                "Ein ursprünglicher Dateiname ohne Verzeichnispfad mit höchstens 240 Zeichen ist erforderlich.");

        if (bytes.Length == 0 || bytes.Length > MaximumBytes)
            throw new DomainValidationException("Belege müssen zwischen 1 Byte und 20 MiB groß sein.");
        if (created == default)
            throw new DomainValidationException("Ein gültiger Erfassungszeitpunkt ist erforderlich.");

        // Format checks run before any field is assigned, so a failure leaves no partially built
        // object.
        this.MediaType = ValidateFormat(name, bytes);
        this.Id = id;
        this.CompanyId = companyId;
        this.FileName = name;
        this.content = bytes;
        // Keeps the same instant but stores it with a zero offset.
        this.CreatedAt = created.ToUniversalTime();
        this.PreviousDocumentId = previous;
        // Convert.ToHexString yields 64 uppercase hex characters for the 32-byte digest.
        this.Sha256 = Convert.ToHexString(SHA256.HashData(bytes));
    }

    public static OriginalDocument Create(
        Guid id,
        Guid companyId,
        string fileName,
        byte[] bytes,
        DateTimeOffset created,
        Guid? previous = null
    )
    {
        // A null array raises ArgumentNullException here, not DomainValidationException.
        ArgumentNullException.ThrowIfNull(bytes);
        return new OriginalDocument(id, companyId, fileName, bytes.ToArray(), created, previous);
    }

    public byte[] CopyContent() => this.content.ToArray();

    private static string ValidateFormat(string name, byte[] bytes)
    {
        // Takes the text after the last dot in lower case, so "Scan.PDF" gives "pdf".
        var extension = name[(name.LastIndexOf('.') + 1)..].ToLowerInvariant();
        Span<byte> value = bytes;
        // Each binary extension is accepted only when the content starts with that format's
        // leading bytes. XML has no prefix check and is validated by parsing below.
        var type = extension switch
        {
            "pdf" when value.StartsWith("%PDF-"u8) => "application/pdf",
            "png" when value.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                => "image/png",
            "jpg" or "jpeg" when value.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) => "image/jpeg",
            "tif" or "tiff" when value.StartsWith("II*\0"u8) || value.StartsWith("MM\0*"u8) =>
                "image/tiff",
            "xml" => "application/xml",
            _ => throw new DomainValidationException(
                "Zulässig sind PDF, PNG, JPEG, TIFF und XML mit passendem Dateiinhalt."
            ),
        };
        if (type == "application/xml")
            try
            {
                using var stream = new MemoryStream(bytes, false);
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumBytes,
                    MaxCharactersFromEntities = 1024,
                };
                using var reader = XmlReader.Create(stream, settings);
                // Reading to the end forces a full well-formedness check; a document with a
                // DOCTYPE fails because DTDs are prohibited.
                while (reader.Read()) { }
            }
            catch (XmlException)
            {
                throw new DomainValidationException(
                    "Die XML-Datei ist ungültig oder enthält eine nicht erlaubte DTD."
                );
            }
        return type;
    }
}
