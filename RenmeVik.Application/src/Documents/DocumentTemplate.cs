/*
 * Immutable record naming a document template: id, display name, file extension and built-in flag.
 */
namespace RenmeVik.Application.Documents;

public sealed record DocumentTemplate(
    string Id,
    string Name,
    string Extension,
    bool BuiltIn
);
