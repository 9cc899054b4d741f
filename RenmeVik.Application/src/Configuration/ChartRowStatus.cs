/*
 * Marks a chart row as new, already existing, or in conflict.
 */
namespace RenmeVik.Application.Configuration;

public enum ChartRowStatus { New, Existing, Conflict }
