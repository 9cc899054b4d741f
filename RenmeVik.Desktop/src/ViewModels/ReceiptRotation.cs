/*
 * Immutable value-equal record pairing an integer rotation angle with a text label.
 */
namespace RenmeVik.Desktop.ViewModels;
public sealed record ReceiptRotation(int Angle, string Label);
