/*
 * Carries the four text fields that describe a chart definition.
 */
namespace RenmeVik.AvaloniaPrototype;

internal sealed record ChartDefinitionFields(
    string Name,
    string Edition,
    string Source,
    string UsageNote);
