/*
 * Stores ELSTER records per company as plain rows. The record row's Kind is a string and its VAT
 * and profile links are optional. Each amount row points to a record through RecordId and keeps
 * its Position.
 */
namespace RenmeVik.Infrastructure.Persistence;
public sealed class ElsterStateRow{public Guid CompanyId{get;set;} public int Count{get;set;}}
public sealed class ElsterRecordRow{public Guid Id{get;set;} public Guid CompanyId{get;set;} public int Sequence{get;set;} public string Kind{get;set;}="";
 public Guid SubjectId{get;set;} public int Version{get;set;} public Guid? VatRecordId{get;set;} public Guid? ProfileRecordId{get;set;}
 public byte[] Payload{get;set;}=[]; public string Sha256{get;set;}="";
 public string PreviousHash{get;set;}="";
 public DateTime TimestampUtc{get;set;} public string Actor{get;set;}="";}
public sealed class ElsterAmountRow{public Guid RecordId{get;set;} public Guid CompanyId{get;set;} public int Position{get;set;} public string Code{get;set;}="";
 /// <summary>
 /// ValueCents is always a long count of cents, and WholeEuros is stored as its own flag beside it.
 /// </summary>
 public bool WholeEuros{get;set;} public long ValueCents{get;set;}}
