/*
 * Lists the kinds of event kept in an asset's history, numbered from 1.
 */
namespace RenmeVik.Domain.Assets;
public enum AssetAction{Created=1,Metadata,Depreciation,UndoDepreciation,Retired,UndoRetirement,Voided}
