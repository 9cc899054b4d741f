/*
 * Plain property bags, one class per ledger table, with no behaviour of their own. Rows refer to
 * each other only through Guid ids, except that a journal entry holds its lines in a list. Every
 * row except CompanyRow carries CompanyId, even where its parent already fixes the company. The
 * configuration migration uses that column in composite foreign keys on (Id, CompanyId), so a
 * child there can only point at a parent of the same company. Strings, byte arrays and lists start
 * empty, so a freshly built row holds no null in a non-nullable property.
 */
namespace RenmeVik.Infrastructure.Persistence;
/// <summary>
/// Rows of the core ledger tables. Enum values are stored as plain ints, money as whole cents.
/// </summary>
public sealed class CompanyRow{public Guid Id{get;set;} public string Name{get;set;}="";}
public sealed class AccountRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public string Number{get;set;}=""; public string Name{get;set;}=""; public int Type{get;set;} public bool IsActive{get;set;}}
public sealed class FiscalYearRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public DateOnly StartsOn{get;set;} public DateOnly EndsOn{get;set;} public bool IsClosed{get;set;}}
public sealed class AccountingPeriodRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid FiscalYearId{get;set;} public DateOnly StartsOn{get;set;} public DateOnly EndsOn{get;set;} public bool IsClosed{get;set;}}
public sealed class JournalEntryRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid AccountingPeriodId{get;set;} public DateOnly BookingDate{get;set;} public string DocumentNumber{get;set;}=""; public string Description{get;set;}=""; public bool IsPosted{get;set;} public Guid? ReversesEntryId{get;set;}
 /// <summary>
 /// Lines starts as an empty list, so code that adds lines to a new entry need not create the list
 /// first.
 /// </summary>
 public List<JournalLineRow> Lines{get;set;}=[];}
/// <summary>
/// There is no Id property: a line is told apart from the other lines of its entry only by
/// JournalEntryId and Position. Debit and credit are kept as two separate long columns.
/// </summary>
public sealed class JournalLineRow{public Guid JournalEntryId{get;set;} public Guid CompanyId{get;set;} public int Position{get;set;} public Guid AccountId{get;set;} public long DebitCents{get;set;} public long CreditCents{get;set;}}
public sealed class AuditEventRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public Guid JournalEntryId{get;set;} public string EventType{get;set;}=""; public string ActorId{get;set;}=""; public DateTime TimestampUtc{get;set;} public string Details{get;set;}="";}
/// <summary>
/// ByteCount is an int, so the size it records cannot exceed int.MaxValue bytes. PreviousDocumentId
/// is nullable, so a document may stand without a predecessor.
/// </summary>
public sealed class DocumentRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public string FileName{get;set;}=""; public string MediaType{get;set;}=""; public string Sha256{get;set;}=""; public int ByteCount{get;set;} public byte[] Content{get;set;}=[]; public DateTime CreatedUtc{get;set;} public Guid? PreviousDocumentId{get;set;}}
/// <summary>
/// Keyed by a long Sequence rather than a Guid. JournalEntryId is nullable, so a document event
/// need not involve any journal entry.
/// </summary>
public sealed class DocumentEventRow{public long Sequence{get;set;} public Guid CompanyId{get;set;} public Guid DocumentId{get;set;} public Guid? JournalEntryId{get;set;} public string EventType{get;set;}=""; public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
public sealed class BusinessPartnerRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public string Number{get;set;}=""; public int Role{get;set;} public int Version{get;set;} public bool IsActive{get;set;}
 public string Name{get;set;}=""; public string Contact{get;set;}=""; public string Street{get;set;}=""; public string PostalCode{get;set;}=""; public string City{get;set;}=""; public string Country{get;set;}=""; public string Email{get;set;}=""; public string Phone{get;set;}="";}
/// <summary>
/// Has no key column of its own and holds only the ids that link a partner to an account.
/// </summary>
public sealed class PersonalAccountRow{public Guid PartnerId{get;set;} public Guid CompanyId{get;set;} public Guid AccountId{get;set;}}
/// <summary>
/// BeforeJson stays null only on the Created event; AccountId is set only on AccountLinked.
/// </summary>
public sealed class PartnerEventRow{public long Sequence{get;set;} public Guid CompanyId{get;set;} public Guid PartnerId{get;set;} public int Version{get;set;} public string EventType{get;set;}=""; public string? BeforeJson{get;set;} public string AfterJson{get;set;}=""; public Guid? AccountId{get;set;} public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// The configuration migration requires AccountCount from 1 to 10000 and non-blank text within
/// fixed lengths. Sha256 must be exactly 64 characters from 0-9 and A-F.
/// </summary>
public sealed class ChartImportRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public string Name{get;set;}=""; public string Edition{get;set;}=""; public string Source{get;set;}=""; public string UsageNote{get;set;}=""; public string Sha256{get;set;}=""; public int AccountCount{get;set;} public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// Keeps its own copy of Number, Name and Type. The migration keys it on (ChartImportId,
/// AccountId), keeps Number unique within one import and limits Type to 0 through 4.
/// </summary>
public sealed class ChartImportAccountRow{public Guid ChartImportId{get;set;} public Guid AccountId{get;set;} public Guid CompanyId{get;set;} public string Number{get;set;}=""; public string Name{get;set;}=""; public int Type{get;set;}}
/// <summary>
/// Version must be at least 1 and unique per company. Payload must be valid JSON of at most 5242880
/// characters, and ReferenceCount runs from 0 to 20000.
/// </summary>
public sealed class TaxRevisionRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public int Version{get;set;} public string Payload{get;set;}=""; public string Sha256{get;set;}=""; public int ReferenceCount{get;set;} public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
/// <summary>
/// One row per account a revision refers to; the (TaxRevisionId, AccountId) key lists each account
/// at most once per revision.
/// </summary>
public sealed class TaxAccountReferenceRow{public Guid TaxRevisionId{get;set;} public Guid AccountId{get;set;} public Guid CompanyId{get;set;}}
/// <summary>
/// Only EventCount may change after insert; the basis is fixed and corrections go into AssetEventRow.
/// </summary>
public sealed class AssetRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public string NumberKey{get;set;}=""; public Guid AssetAccountId{get;set;} public Guid ExpenseAccountId{get;set;} public Guid AcquisitionJournalId{get;set;} public int SourcePosition{get;set;} public Guid? DocumentId{get;set;} public long CostCents{get;set;} public long ResidualCents{get;set;} public byte[] Payload{get;set;}=[]; public string Sha256{get;set;}=""; public int EventCount{get;set;}}
