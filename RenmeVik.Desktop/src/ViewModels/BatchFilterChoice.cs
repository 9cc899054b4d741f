/*
 * Immutable record pairing an integer filter value with a text label, compared by value.
 */
namespace RenmeVik.Desktop.ViewModels;

public sealed record BatchFilterChoice(int Value, string Label);
