/*
 * Holds dunning data as setter-only row classes keyed by CompanyId. Two state rows carry just an
 * int Count, the record row adds payload bytes and hash strings, and the PDF row holds rendered
 * Content. Every string and byte-array property starts empty rather than null.
 */
namespace RenmeVik.Infrastructure.Persistence;
public sealed class DunningStateRow{public Guid CompanyId{get;set;} public int Count{get;set;}}
public sealed class DunningRecordRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public int Sequence{get;set;} public int Kind{get;set;}
 public Guid? InvoiceId{get;set;} public Guid? PartnerId{get;set;} public Guid? RelatedId{get;set;} public long RemainingCents{get;set;}
 public byte[] Payload{get;set;}=[]; public string Sha256{get;set;}=""; public string PreviousHash{get;set;}="";
 public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
public sealed class DunningPdfStateRow{public Guid CompanyId{get;set;} public int Count{get;set;}}
public sealed class DunningPdfRow{public Guid DocumentId{get;set;} public Guid CompanyId{get;set;} public int Sequence{get;set;} public string SourceSha256{get;set;}="";
 /// <summary>
 /// ByteCount is a separate int stored beside Content. The class does not derive it from
 /// Content.Length.
 /// </summary>
 public int RendererVersion{get;set;} public int ByteCount{get;set;} public byte[] Content{get;set;}=[]; public string Sha256{get;set;}="";
 public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
