/*
 * Pairs settings section ids with titles, and appearance themes with display names.
 */
using RenmeVik.Desktop.Services;

namespace RenmeVik.Desktop.ViewModels;

public sealed record SettingsSection(string Id, string Title);
public sealed record AppearanceChoice(AppearanceTheme Theme, string Name);
