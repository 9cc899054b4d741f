/*
 * Pairs a value of any type with the text label shown for it.
 */
namespace RenmeVik.Desktop.ViewModels;
public sealed record VatChoice<T>(T Value, string Label);
