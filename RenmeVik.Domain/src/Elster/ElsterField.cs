/*
 * Carries one Elster form entry: a code, its text value and a whole-euros flag.
 */
namespace RenmeVik.Domain.Elster;

public sealed record ElsterField(string Code, string Value, bool WholeEuros);
