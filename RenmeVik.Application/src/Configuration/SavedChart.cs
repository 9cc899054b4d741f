/*
 * Gives a chart document a stable Guid and a built-in flag.
 */
namespace RenmeVik.Application.Configuration;

/// <summary>Gespeicherter Kontenplan mit stabiler ID.</summary>
public sealed record SavedChart(Guid Id, ChartDocument Document, bool BuiltIn = false)
{
    /// <summary>
    /// Joins name, edition and account count with middle dots.
    /// </summary>
    public string Label => $"{Document.Definition.Name} · {Document.Definition.Edition}"
        + $" · {Document.Definition.Accounts.Count} Konten";
}
