/*
 * Holds invoicing, banking, asset and DATEV export data as mutable row classes with no behaviour.
 * Each row carries a CompanyId, and child rows point to their parent by Guid (InvoiceId, ImportId,
 * AssetId, ExportId). Amounts are long cents, business dates are DateOnly, and audit fields are a
 * TimestampUtc and an Actor string. String and byte-array properties start empty instead of null.
 */
namespace RenmeVik.Infrastructure.Persistence;
/// <summary>
/// Kind and Nature are bare ints, so the row itself places no limit on their values.
/// ReplacesInvoiceId, OriginalInvoiceId and DocumentId are optional links, while JournalEntryId is
/// required.
/// </summary>
public sealed class InvoiceRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid PartnerId{get;set;} public Guid PersonalAccountId{get;set;} public int Kind{get;set;} public int Nature{get;set;} public Guid NumberScope{get;set;} public int RecordVersion{get;set;} public Guid? ReplacesInvoiceId{get;set;} public Guid? OriginalInvoiceId{get;set;} public Guid JournalEntryId{get;set;} public Guid? DocumentId{get;set;} public string Number{get;set;}="";
 public string NumberKey{get;set;}="";
 /// <summary>
 /// The three business dates use DateOnly with no time part, whereas TimestampUtc below is a full
 /// DateTime.
 /// </summary>
 public DateOnly InvoiceDate{get;set;} public DateOnly BookingDate{get;set;} public DateOnly DueDate{get;set;}
 public string ServiceDescription{get;set;}="";
 /// <summary>
 /// Amounts are whole cents in a long, so 1,234.56 is stored as 123456 and no floating-point
 /// rounding enters.
 /// </summary>
 public long NetCents{get;set;}
 public long TaxCents{get;set;}
 public long GrossCents{get;set;}
 public int LineCount{get;set;} public string ReviewNote{get;set;}="";
 /// <summary>
 /// Partner details are kept as a JSON string with its own hash string, in addition to the
 /// PartnerId.
 /// </summary>
 public string PartnerSnapshotJson{get;set;}="";
 public string SnapshotHash{get;set;}="";
 public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
public sealed class InvoiceLineRow{public Guid InvoiceId{get;set;} public Guid CompanyId{get;set;} public int Position{get;set;}
 public string Description{get;set;}="";
 /// <summary>
 /// RateBasisPoints counts hundredths of a percent, so 19% is stored as 1900 and 7% as 700. A line
 /// is identified by InvoiceId plus Position.
 /// </summary>
 public long NetCents{get;set;} public long TaxCents{get;set;} public int Category{get;set;} public int RateBasisPoints{get;set;} public string TaxNote{get;set;}="";}
/// <summary>
/// Each event has both a long Sequence and a Guid Id. The optional ReversesEventId lets one event
/// refer to another by that Id.
/// </summary>
public sealed class InvoiceEventRow{public long Sequence{get;set;} public Guid Id{get;set;} public Guid InvoiceId{get;set;} public Guid CompanyId{get;set;} public int Version{get;set;} public int Action{get;set;} public DateOnly EffectiveDate{get;set;} public long AmountCents{get;set;} public Guid? JournalEntryId{get;set;} public Guid? CashAccountId{get;set;} public Guid? CreditInvoiceId{get;set;} public Guid? ReversesEventId{get;set;} public bool TaxReviewed{get;set;}
 public string Note{get;set;}="";
 public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// The import keeps the raw file bytes in Content together with a Sha256 string and a NewCount.
/// Entry rows point back through ImportId and keep their Position within it.
/// </summary>
public sealed class BankImportRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid AccountId{get;set;} public string ExternalAccount{get;set;}=""; public string FileName{get;set;}=""; public string Sha256{get;set;}=""; public byte[] Content{get;set;}=[]; public int NewCount{get;set;} public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
public sealed class BankEntryRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid AccountId{get;set;} public Guid ImportId{get;set;} public int Position{get;set;} public int EventCount{get;set;}
 public DateOnly BookingDate{get;set;} public DateOnly ValueDate{get;set;} public long AmountCents{get;set;} public bool Reversal{get;set;} public string ExternalAccount{get;set;}=""; public string Reference{get;set;}=""; public string Name{get;set;}=""; public string CounterAccount{get;set;}=""; public string Purpose{get;set;}=""; public string EndToEnd{get;set;}="";}
/// <summary>
/// The Undo flag and the optional ReversesId let a match row refer to an earlier match row by its
/// Id.
/// </summary>
public sealed class BankMatchRow{public long Sequence{get;set;} public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid EntryId{get;set;} public Guid AccountId{get;set;} public bool Undo{get;set;} public long AmountCents{get;set;} public Guid? JournalId{get;set;} public Guid? PaymentId{get;set;} public bool CreatedPayment{get;set;} public Guid? ReversesId{get;set;}
 public DateOnly Date{get;set;} public long InvoiceRevision{get;set;} public string Note{get;set;}=""; public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// Like the dunning and ELSTER records, an asset event holds Payload bytes with Sha256 and
/// PreviousHash strings, next to a bare int Action.
/// </summary>
public sealed class AssetEventRow{public long Sequence{get;set;} public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid AssetId{get;set;} public int Version{get;set;} public byte[] Payload{get;set;}=[]; public string Sha256{get;set;}=""; public string PreviousHash{get;set;}=""; public int Action{get;set;} public DateOnly Date{get;set;} public long AmountCents{get;set;} public Guid? JournalId{get;set;} public Guid? ReversesId{get;set;} public Guid? ContraAccountId{get;set;} public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// ManifestJson and its ManifestHash are stored apart from the Content bytes and their Sha256.
/// </summary>
public sealed class DatevExportRow{public long Sequence{get;set;} public Guid Id{get;set;} public Guid CompanyId{get;set;} public string Actor{get;set;}=""; public string ManifestJson{get;set;}=""; public string ManifestHash{get;set;}=""; public byte[] Content{get;set;}=[]; public string Sha256{get;set;}=""; public DateTime TimestampUtc{get;set;}}
/// <summary>
/// Status is free text here, unlike the int codes in the invoice rows. Each event links to its
/// export through ExportId and carries its own Version.
/// </summary>
public sealed class DatevExportEventRow{public long Sequence{get;set;} public Guid ExportId{get;set;} public Guid CompanyId{get;set;} public int Version{get;set;} public string Status{get;set;}="";
 public string Path{get;set;}=""; public string Actor{get;set;}=""; public DateTime TimestampUtc{get;set;}}
