/*
 * Holds editable text copies of a DunningTemplate's title, body and minimum overdue days, and
 * builds a new template from them with the stage unchanged.
 */
using RenmeVik.Domain.Dunning;

namespace RenmeVik.Desktop.ViewModels;

public sealed class DunningTemplateEditor : ObservableObject
{
    private string title, body, days;
    public int Stage { get; }
    public DunningTemplateEditor(DunningTemplate t) { Stage = t.Stage; title = t.Title; body = t.Body; days = t.MinimumOverdueDays.ToString(); }
    public string Title { get => title; set => Set(ref title, value); }
    public string Body { get => body; set => Set(ref body, value); }
    public string Days { get => days; set => Set(ref days, value); }
    /// <summary>
    /// Non-numeric Days such as "abc" or an empty string becomes 0 instead of failing.
    /// </summary>
    public DunningTemplate ToValue() => new(Stage, Title, Body, int.TryParse(Days, out var d) ? d : 0);
}
