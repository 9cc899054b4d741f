/*
 * Declares an engine that exposes rules and a rule-set hash, and asynchronously runs a
 * string-selected mode over input bytes.
 */
using System.Security.Cryptography;
using RenmeVik.Application;

namespace RenmeVik.Infrastructure.EInvoices;

public interface ILocalEInvoiceEngine
{
    string Rules { get; }
    string RuleSetHash { get; }
    Task<EInvoiceEngineResult> RunAsync(string mode, byte[] bytes, CancellationToken ct);
}
