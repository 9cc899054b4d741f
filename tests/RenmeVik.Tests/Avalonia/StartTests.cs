using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Styling;
using RenmeVik.AvaloniaPrototype;

namespace RenmeVik.Tests.Avalonia;

/// <summary>
/// One headless Avalonia session for all Avalonia tests (Avalonia's platform state is per process; a second session
/// hangs the run), with HOME and the XDG folders pointed at a temporary folder so the program's settings file never
/// touches the user's. It draws with Skia like the program (UsePlatformDetect picks Skia), which the OCR job needs to
/// render a page. The headless platform has no file picker of its own, so the windows get Avalonia's managed one.
/// </summary>
public sealed class HeadlessProgram : IDisposable
{
    public const string Name = "Avalonia program";
    public static global::Avalonia.AppBuilder BuildAvaloniaApp() => global::Avalonia.AppBuilder.Configure<PrototypeApp>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseManagedSystemDialogs();

    private static readonly string[] Variables = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];
    private readonly Dictionary<string, string?> previous = [];
    public string Folder { get; } = Directory.CreateTempSubdirectory("renmevik-avalonia-").FullName;
    public HeadlessUnitTestSession Session { get; }

    public HeadlessProgram()
    {
        foreach (var name in Variables)
        {
            previous[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Folder, name)).FullName);
        }
        Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessProgram));
    }

    public void Dispose()
    {
        Session.Dispose();
        foreach (var (name, value) in previous) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Folder, recursive: true);
    }
}

[CollectionDefinition(HeadlessProgram.Name)]
public sealed class HeadlessProgramCollection : ICollectionFixture<HeadlessProgram>;

[Collection(HeadlessProgram.Name)]
public class StartTests(HeadlessProgram program)
{
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the dispatcher run (the window's file work runs on the thread pool) until the condition holds.</summary>
    internal static async Task WaitUntil(Func<bool> done, Func<string> state)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 30_000, "Zeitüberschreitung · " + state());
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task NewWindowCreatesAPlainLedgerAndACompanyThroughItsOwnButtonsAndShowsTheTabs()
    {
        var ledger = Path.Combine(program.Folder, "neu.ledger");
        await program.Session.Dispatch(async () =>
        {
            // Program.Main sets German formatting before the app starts.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
            // PrototypeApp.Initialize loaded the Fluent theme and both workspace includes.
            var app = global::Avalonia.Application.Current!;
            Assert.True(app.TryGetResource("WorkspaceBannerBrush", ThemeVariant.Light, out _));
            Assert.True(app.TryGetResource("WorkspaceBannerBrush", ThemeVariant.Dark, out _));
            Assert.Contains(app.Styles, style => style is global::Avalonia.Markup.Xaml.Styling.StyleInclude { Loaded: Styles { Count: > 0 } });

            var window = new MainWindow();
            window.Show();
            var openPane = window.FindControl<StackPanel>("OpenPane")!;
            var ledgerPane = window.FindControl<Grid>("LedgerPane")!;
            var tabs = window.FindControl<TabControl>("LedgerTabs")!;
            var status = window.FindControl<TextBlock>("StatusLine")!;
            string State() => status.Text ?? "";
            Assert.True(openPane.IsEffectivelyVisible);
            Assert.False(ledgerPane.IsVisible);
            Assert.Contains(openPane.Children.OfType<TextBlock>(), text => text.Text == "Buchhaltung öffnen");

            // "Neu anlegen …" opens the LedgerFileDialog; it is filled in for an unencrypted file and accepted.
            var create = openPane.Children.OfType<WrapPanel>().Single().Children.OfType<Button>()
                .Single(button => (string?)button.Content == "Neu anlegen …");
            Click(create);
            var dialog = Assert.IsType<LedgerFileDialog>(Assert.Single(window.OwnedWindows));
            dialog.FindControl<CheckBox>("EncryptFile")!.IsChecked = false;
            dialog.FindControl<TextBox>("DestinationPath")!.Text = ledger;
            Click(dialog.FindControl<Button>("AcceptButton")!);
            await WaitUntil(() => State() == "Unverschlüsselte Buchhaltung angelegt." && ledgerPane.IsEnabled, State);
            Assert.True(File.Exists(ledger));
            Assert.False(openPane.IsVisible);
            Assert.True(tabs.IsEffectivelyVisible);
            // A file without companies opens on the master data tab.
            Assert.Equal("MasterDataTab", (tabs.SelectedItem as TabItem)?.Name);

            // The company is created through the master data view's own field and button.
            var masterData = window.FindControl<MasterDataView>("MasterData")!;
            masterData.FindControl<TextBox>("NewCompany")!.Text = "Muster GmbH";
            Click(masterData.FindControl<Button>("AddCompanyButton")!);
            await WaitUntil(() => State() == "Mandant angelegt · Muster GmbH" && ledgerPane.IsEnabled, State);
            var company = window.FindControl<ComboBox>("Company")!;
            Assert.Equal("Muster GmbH", (company.SelectedItem as RenmeVik.Application.Workspace.CompanyInfo)?.Name);
            Assert.True(company.IsEffectivelyVisible);
            Assert.False(openPane.IsVisible);
            Assert.True(tabs.IsEffectivelyVisible);
            Assert.True(tabs.Items.OfType<TabItem>().Count(tab => tab.IsVisible) > 1);

            // The ledger path is remembered in the settings file under the temporary HOME, nowhere else.
            var settings = Path.Combine(program.Folder, "XDG_CONFIG_HOME", "SelbenixDesk", "workspace.json");
            Assert.Contains("neu.ledger", File.ReadAllText(settings));
            // Closing saves no draft here, closes the window and releases the file.
            var closed = false;
            window.Closed += (_, _) => closed = true;
            window.Close();
            await WaitUntil(() => closed, State);
            // A result makes Dispatch take its Func<Task<T>> overload, which awaits this whole body.
            return true;
        }, CancellationToken.None);
    }
}
