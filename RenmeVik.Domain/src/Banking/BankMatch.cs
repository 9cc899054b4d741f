/*
 * Immutable record of one bank-movement match or its undo, linking movement, account, journal and
 * payment.
 */
namespace RenmeVik.Domain.Banking;
public sealed record BankMatch(long Sequence,Guid Id,Guid CompanyId,Guid MovementId,Guid AccountId,bool Undo,decimal Amount,Guid? JournalId,Guid? PaymentId,bool CreatedPayment,Guid? ReversesId,DateOnly Date,long InvoiceRevision,string Note,DateTime TimestampUtc,string Actor);
