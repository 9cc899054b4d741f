/*
 * Starts an Avalonia desktop app with German culture fixed for all threads, builds a Fluent theme
 * with custom accent colors plus two XAML resource files, and opens the main window under the
 * classic desktop lifetime. Two row records turn partner and partner-history data into German
 * display text. A progress window runs a cancellable batch job as a modal dialog, turns closing
 * the window or the cancel button into a cancellation request, and closes itself once the work
 * finishes or throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace RenmeVik.AvaloniaPrototype;

internal sealed record PartnerRow(RenmeVik.Domain.Partners.BusinessPartner Partner)
{
    /// <summary>
    /// Any role other than Customer shows as "Lieferant".
    /// </summary>
    public string Role => Partner.Role == RenmeVik.Domain.Partners.PartnerRole.Customer
        ? "Kunde"
        : "Lieferant";
}

internal sealed record PartnerHistoryRow(RenmeVik.Application.Partners.PartnerHistoryInfo Entry)
{
    /// <summary>
    /// Event types other than the two named ones, unknown ones included, all show as a master-data
    /// change.
    /// </summary>
    public string Action => Entry.EventType switch
    {
        "Created" => "Angelegt",
        "AccountLinked" => "Personenkonto zugeordnet",
        _ => "Stammdaten geändert"
    };
}

internal static class Program
{
    /// <summary>
    /// The business conventions remain German and must not depend on the
    /// machine's culture.
    /// </summary>
    internal static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");
    internal const string AuditActor = "MelteVio Avalonia";

    [STAThread]
    public static void Main(string[] args)
    {
        // Setting the defaults before the app starts means threads that do not set their own
        // culture, worker threads included, also format in German.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = German;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = German;
        AppBuilder.Configure<PrototypeApp>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}

public sealed class PrototypeApp : Avalonia.Application
{
    public override void Initialize()
    {
        var fluent = new Avalonia.Themes.Fluent.FluentTheme();
        // Only the accent is overridden per variant, so the other palette colors keep the Fluent
        // defaults.
        fluent.Palettes[ThemeVariant.Light] = new Avalonia.Themes.Fluent.ColorPaletteResources
        {
            Accent = Color.Parse("#145C66")
        };
        fluent.Palettes[ThemeVariant.Dark] = new Avalonia.Themes.Fluent.ColorPaletteResources
        {
            Accent = Color.Parse("#236F7B")
        };
        Styles.Add(fluent);
        // Both includes resolve their file names against this base, so the two axaml files must
        // sit at the assembly root.
        var uri = new Uri("avares://RenmeVik.AvaloniaPrototype/");
        Resources.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(uri)
        {
            Source = new Uri(uri, "WorkspaceTheme.axaml")
        });
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(uri)
        {
            Source = new Uri(uri, "WorkspaceStyles.axaml")
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; any other lifetime starts without
        // one.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Classic 2003 theme variant, derived from the light variant.
    /// </summary>
    public static ThemeVariant ClassicTheme { get; } = new("Classic2003", ThemeVariant.Light);
}

/// <summary>
/// Progress surface for the batch OCR run.
/// </summary>
public partial class ReceiptBatchProgressWindow : Window
{
    /// <summary>
    /// Non-null only while RunAsync is running its work; the Closing handler and Report check it to
    /// tell whether a run is active.
    /// </summary>
    private CancellationTokenSource? running;

    public ReceiptBatchProgressWindow()
    {
        InitializeComponent();
        Closing += (_, e) =>
        {
            if (running is null)
                return;

            // Closing during a run is treated as a cancellation request and the
            // window stays until the run observes it. Otherwise the worker would
            // write into a closed window.
            e.Cancel = true;
            RequestCancellation();
        };
    }

    internal async Task RunAsync(
        Window owner,
        Func<CancellationToken, Task> work
    )
    {
        using var cancellation = new CancellationTokenSource();
        running = cancellation;
        // The dialog task is started but awaited only in finally, so the work runs while the
        // dialog is open.
        Task closed = ShowDialog(owner);
        try
        {
            await work(cancellation.Token);
        }
        finally
        {
            // Cleared before Close so the Closing handler lets the window close instead of
            // cancelling the close.
            running = null;
            Close();
            await closed;
        }
    }

    internal void Report(string message)
    {
        CancellationTokenSource? cancellation = running;
        // After cancellation is requested, progress messages are dropped so the cancelling notice
        // stays visible.
        if (cancellation is not null && !cancellation.IsCancellationRequested)
            CurrentFile.Text = message;
    }

    private void Cancel(object? sender, RoutedEventArgs e) => RequestCancellation();

    private void RequestCancellation()
    {
        CancelButton.IsEnabled = false;
        CurrentFile.Text = "Texterkennung wird abgebrochen …";
        running?.Cancel();
    }
}
