using RenmeVik.Domain.Assets;

namespace RenmeVik.AvaloniaPrototype;

/// <summary>Sidebar row showing an asset: inventory number before the name.</summary>
public sealed record AssetListRow(AssetProjection Item)
{
    /// <summary>Inventory number first, then the name.</summary>
    public string Title => $"{Item.Asset.Number} · {Item.Profile.Name}";

    /// <summary>
    /// N2 follows the current culture, so 1234.5 shows as 1.234,50 under de-DE.
    /// </summary>
    public string Detail => $"{Item.Status} · Anschaffung {Item.Asset.Cost:N2} EUR";
}
