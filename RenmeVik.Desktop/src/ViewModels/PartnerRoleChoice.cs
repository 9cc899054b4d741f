/*
 * Pairs a partner role value with a display label for selection lists.
 */
using RenmeVik.Domain.Partners;

namespace RenmeVik.Desktop.ViewModels;

public sealed record PartnerRoleChoice(PartnerRole Value, string Label);
