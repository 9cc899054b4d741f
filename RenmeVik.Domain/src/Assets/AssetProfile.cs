/*
 * Bundles an asset's name, location and serial as one immutable value.
 */
namespace RenmeVik.Domain.Assets;
public sealed record AssetProfile(string Name,string Location,string Serial);
