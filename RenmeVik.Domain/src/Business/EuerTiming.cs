/*
 * Immutable record giving a journal a target year, a due date and a recurring flag; Active
 * defaults to true.
 */
namespace RenmeVik.Domain.Business;

public sealed record EuerTiming(Guid JournalId, int TargetYear, DateOnly DueDate, bool Recurring, string Evidence, bool Active = true);
