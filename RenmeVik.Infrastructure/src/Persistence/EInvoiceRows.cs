/*
 * Two rows keyed by DocumentId, CompanyId and an int Version. One records receipt time and actor,
 * the other stores a validation Status with payload bytes and a Sha256 string.
 */
namespace RenmeVik.Infrastructure.Persistence;
public sealed class EInvoiceReceiptRow{public Guid DocumentId{get;set;} public Guid CompanyId{get;set;} public int Version{get;set;} public DateTime ReceivedUtc{get;set;} public string Actor{get;set;}="";}
public sealed class EInvoiceValidationRow{public Guid DocumentId{get;set;} public Guid CompanyId{get;set;} public int Version{get;set;} public DateTime TimestampUtc{get;set;}
 public int Status{get;set;} public string Actor{get;set;}=""; public byte[] Payload{get;set;}=[]; public string Sha256{get;set;}="";}
