/*
 * Wraps a dunning template for editing: title, body and minimum overdue days are copied once into
 * settable strings, while stage and heading keep reading the template.
 */
using System.Globalization;
namespace RenmeVik.AvaloniaPrototype;
public sealed class DunningTemplateEditor
{
    private RenmeVik.Domain.Dunning.DunningTemplate _template;
    public DunningTemplateEditor(RenmeVik.Domain.Dunning.DunningTemplate template)
    {
        _template = template;
        Title = _template.Title;
        Body = _template.Body;
        // Invariant culture keeps the day count's text independent of the current culture.
        Days = _template.MinimumOverdueDays.ToString(CultureInfo.InvariantCulture);
    }

    public int Stage => _template.Stage;
    public string Heading => $"Stufe {Stage}";
    public string Title { get; set; }
    public string Body { get; set; }
    public string Days { get; set; }
}
