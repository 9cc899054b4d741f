using System.IO;
using System.Text.Json;
using System.Windows;

namespace RenmeVik.Desktop.Services;

/// <summary>The colour themes under Themes/; the first one is the default.</summary>
public enum AppearanceTheme { Light, Dark, Classic2003 }

public interface IThemePreference
{
    AppearanceTheme Theme { get; }
    void SetTheme(AppearanceTheme theme);
}

/// <summary>Hidden tab ids, the start tab id and whether updates are checked at start.</summary>
public sealed record WorkspacePreferences(string[] HiddenTabs, string StartupTab, bool CheckUpdatesOnStartup)
{
    public static WorkspacePreferences Default { get; } = new([], "overview", false);
}

public interface IWorkspacePreferences
{
    WorkspacePreferences Read();
    void Write(WorkspacePreferences preferences);
}

/// <summary>Last size and position of the main window.</summary>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);

public interface IWindowPlacementPreference
{
    WindowPlacement? Read();
    void Write(WindowPlacement placement);
}

/// <summary>
/// Small local JSON preference files. A missing, oversized or damaged file reads as nothing saved;
/// writes go to a unique temporary file that then replaces the old one.
/// </summary>
internal static class PreferenceFile
{
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            var file = new FileInfo(path);
            if (file.Exists && file.Length <= 32 * 1024)
                using (var stream = file.OpenRead())
                    return JsonSerializer.Deserialize<T>(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return null;
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                JsonSerializer.Serialize(stream, value);
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}

public sealed class LocalWorkspacePreferences(string directory) : IWorkspacePreferences
{
    private readonly string path = Path.Combine(directory, "workspace.json");
    public WorkspacePreferences Read() => PreferenceFile.Read<WorkspacePreferences>(path) is { HiddenTabs: not null, StartupTab: not null } saved
        ? saved : WorkspacePreferences.Default;
    public void Write(WorkspacePreferences preferences) => PreferenceFile.Write(path, preferences);
}

public sealed class LocalWindowPlacementPreference(string directory) : IWindowPlacementPreference
{
    private readonly string path = Path.Combine(directory, "window-placement.json");
    public WindowPlacement? Read() => PreferenceFile.Read<WindowPlacement>(path);
    public void Write(WindowPlacement placement) => PreferenceFile.Write(path, placement);
}

public static class WindowPlacementBehavior
{
    /// <summary>
    /// Places the window like the given placement (the window it replaces), else like the stored
    /// one, as long as it lies on the current screens. The placement is stored when the window
    /// really closes.
    /// </summary>
    public static void Attach(Window window, IWindowPlacementPreference preference, WindowPlacement? placement)
    {
        placement ??= preference.Read();
        if (placement is { Width: > 0, Height: > 0 } p
            && new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                .IntersectsWith(new Rect(p.Left, p.Top, p.Width, p.Height)))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = p.Left; window.Top = p.Top; window.Width = p.Width; window.Height = p.Height;
            if (p.Maximized) window.WindowState = WindowState.Maximized;
        }
        window.Closing += (_, e) =>
        {
            if (e.Cancel) return;
            try { preference.Write(Capture(window)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        };
    }

    /// <summary>Uses the restore bounds of a maximised or minimised window.</summary>
    public static WindowPlacement Capture(Window window)
    {
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
        return new(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized);
    }
}
