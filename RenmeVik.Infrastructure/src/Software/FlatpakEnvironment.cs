namespace RenmeVik.Infrastructure.Software;

public static class FlatpakEnvironment
{
    /// <summary>True when running inside a Flatpak sandbox.</summary>
    public static bool IsActive { get; } =
        OperatingSystem.IsLinux()
        && File.Exists("/.flatpak-info");
}
