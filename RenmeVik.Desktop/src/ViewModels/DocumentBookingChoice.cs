/*
 * Immutable record pairing a Guid identifier with a text label, compared by value.
 */
using System;

namespace RenmeVik.Desktop.ViewModels;

public sealed record DocumentBookingChoice(Guid Id, string Label);
