/*
 * Holds the results of closing checks, and a report that can close only when none of its findings
 * is blocking.
 */
using RenmeVik.Domain.Business;

namespace RenmeVik.Application.Business;

public sealed record CheckFinding(string Area,string Message,bool Blocking=true);
public sealed record ClosingReport(string Fingerprint,IReadOnlyList<CheckFinding>Findings,IReadOnlyList<(Guid Account,string Name,decimal Balance)>Balances){public bool CanClose=>Findings.All(x=>!x.Blocking);}
