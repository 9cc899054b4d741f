/*
 * Immutable value-equal record holding a sequence number, an offset timestamp, and action, booking
 * and actor texts.
 */
using System;

namespace RenmeVik.Desktop.ViewModels;

public sealed record DocumentHistoryItem(long Sequence, DateTimeOffset Timestamp, string Action, string Booking, string Actor);
