/*
 * Records that carry a dunning preview through review and PDF output, plus a history entry holding
 * a sequence, kind, optional related ids, actor and hash.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Dunning;
namespace RenmeVik.Application.Dunning;

public sealed record DunningPreview(int Revision,string Fingerprint,DunningInput Input,string Text,string Html);
public sealed record DunningDocument(DunningPreview Preview,bool Reviewed,bool RepeatConfirmed);
public sealed record DunningPdf(byte[] Content,string Sha256);
public sealed record DunningHistory(Guid Id,int Sequence,int Kind,Guid?InvoiceId,Guid?PartnerId,Guid?RelatedId,string? Note,DateTime TimestampUtc,string Actor,string Sha256);
