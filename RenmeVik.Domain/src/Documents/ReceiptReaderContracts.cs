/*
 * Records for receipt page text and extracted fields with evidence.
 */
namespace RenmeVik.Domain.Documents;
public sealed record ReceiptPage(int Number,string Method,string Text);
public sealed record ReceiptField(string Key,string Label,string Value,string Evidence,string Status);
