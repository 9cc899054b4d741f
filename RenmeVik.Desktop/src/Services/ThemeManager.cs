/*
 * Stores the chosen appearance theme in a small text file and pushes it into the WPF application
 * resources. The constructor reads the file and applies the result at once. SetTheme writes first
 * and applies only after the write succeeded, so the stored and displayed themes agree. The static
 * Apply loads the theme's XAML dictionary and copies its entries into the application resources.
 */
using System;
using System.IO;
using System.Windows;

namespace RenmeVik.Desktop.Services;

/// <summary>Stores a local user preference; it never affects data-file encryption or security checks.</summary>
public sealed class ThemeManager : IThemePreference
{
    private readonly string path;
    private readonly Action<AppearanceTheme> apply;
    public AppearanceTheme Theme { get; private set; }

    public ThemeManager(string directory, Action<AppearanceTheme> apply)
    {
        path = Path.Combine(directory, "appearance.txt");
        this.apply = apply;
        try
        {
            // Files over 32 bytes are read as empty, and a missing or unreadable file lands in the
            // catch. Unknown text such as "Blue" maps to Light as well.
            var text = new FileInfo(path).Length <= 32 ? File.ReadAllText(path).Trim() : "";
            Theme = text switch
            {
                nameof(AppearanceTheme.Dark) => AppearanceTheme.Dark,
                nameof(AppearanceTheme.Classic2003) => AppearanceTheme.Classic2003,
                _ => AppearanceTheme.Light
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Theme = AppearanceTheme.Light;
        }
        apply(Theme);
    }

    public void SetTheme(AppearanceTheme theme)
    {
        if (!Enum.IsDefined(theme)) throw new ArgumentOutOfRangeException(nameof(theme));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The new value goes to a uniquely named sibling file that is then moved over the setting
        // file. The finally block deletes that sibling if the write or the move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, theme.ToString());
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        Theme = theme;
        apply(theme);
    }

    public static void Apply(System.Windows.Application app, bool dark) => Apply(app, dark ? AppearanceTheme.Dark : AppearanceTheme.Light);

    public static void Apply(System.Windows.Application app, AppearanceTheme theme)
    {
        if (!Enum.IsDefined(theme)) throw new ArgumentOutOfRangeException(nameof(theme));
        // For every theme except Dark, application resources keyed by these window types are
        // removed; Dark leaves them in place.
        if (theme != AppearanceTheme.Dark)
        {
            foreach (var key in new[] { typeof(Desktop.StartupWindow), typeof(Desktop.ConsentWindow), typeof(Desktop.MainWindow) })
                app.Resources.Remove(key);
        }
        var palette = new ResourceDictionary
        {
            Source = new Uri($"/RenmeVik.Desktop;component/Themes/{theme}.xaml", UriKind.Relative)
        };
        foreach (var key in palette.Keys)
        {
            // Mutate existing unfrozen brushes so already visible backgrounds change in place.
            if (palette[key] is System.Windows.Media.SolidColorBrush source)
            {
                // Frozen brushes cannot be changed, so they, like missing keys, get a new brush.
                // Only elements that resolve the key again see the new brush.
                if (app.Resources.Contains(key) && app.Resources[key] is System.Windows.Media.SolidColorBrush { IsFrozen: false } target)
                    target.Color = source.Color;
                else
                    app.Resources[key] = new System.Windows.Media.SolidColorBrush(source.Color);
            }
            else
            {
                app.Resources[key] = palette[key];
            }
        }
        // Route buttons through the template that matches the selected theme.
        if (app.TryFindResource(theme == AppearanceTheme.Classic2003 ? "ClassicButtonTemplate" : "ModernButtonTemplate")
            is System.Windows.Controls.ControlTemplate buttonTemplate)
            app.Resources["ThemeButtonTemplate"] = buttonTemplate;
    }
}
