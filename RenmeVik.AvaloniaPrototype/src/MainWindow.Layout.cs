/*
 * Builds the main window's whole interface in code and keeps every control that the rest of the
 * window reads or changes in a readonly field. InitializeLayout lays out a three-row grid: a
 * banner on top, two panes sharing the middle row (the file-opening pane and the ledger tab pane,
 * which starts hidden), and a status bar at the bottom. Each Create method places its controls
 * with Grid and DockPanel attached properties, hooks their click and selection events to the
 * window's handlers, and returns the root control it built. Once the tree exists, every named
 * element that is not inside a view with its own name scope is registered in a new NameScope, so
 * name lookups work as they would for XAML. Brushes come from resource keys through BindResource,
 * so colours follow resource changes. The Create methods add field controls to panels, and a
 * second call would give those controls a second parent, which Avalonia rejects.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using RenmeVik.Domain.Accounts;

namespace RenmeVik.AvaloniaPrototype;

public partial class MainWindow : Window
{
    /// <summary>
    /// Company selector in the banner. Its selection change runs SelectCompany, and its items are
    /// drawn with CreateCompanyTemplate.
    /// </summary>
    private readonly ComboBox Company = new() { Name = "Company", Width = 260 };
    /// <summary>
    /// Shares grid row 1 with LedgerPane. Left alignment together with MaxWidth keeps the form
    /// narrow on wide windows instead of stretching it.
    /// </summary>
    private readonly StackPanel OpenPane = new() { Name = "OpenPane", HorizontalAlignment = HorizontalAlignment.Left, Spacing = 12, MaxWidth = 690, Margin = new Thickness(22, 18) };
    private readonly TextBox LedgerPath = new() { Name = "LedgerPath", MinWidth = 480 };
    private readonly TextBox KeyPath = new() { Name = "KeyPath" };
    private readonly Button OpenKeyCatalogButton = new() { Name = "OpenKeyCatalogButton", Content = "Schlüsselverwaltung …" };
    private readonly Button OpenUpdatesButton = new() { Name = "OpenUpdatesButton", Content = "Programmupdates …" };
    /// <summary>
    /// Starts hidden. Its IsVisible and IsEnabled values are mirrored by the banner's ledger
    /// actions through bindings, so the company switch and refresh buttons appear only while this
    /// pane is shown.
    /// </summary>
    private readonly Grid LedgerPane = new() { Name = "LedgerPane", Margin = new Thickness(22, 14), IsVisible = false };
    private readonly TabControl LedgerTabs = new() { Name = "LedgerTabs" };
    private readonly TabItem OverviewTab = new() { Name = "OverviewTab", Header = "Übersicht" };
    private readonly TextBlock OverviewAccounts = new() { Name = "OverviewAccounts", FontSize = 30, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock OverviewPeriods = new() { Name = "OverviewPeriods", FontSize = 30, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock OverviewEntries = new() { Name = "OverviewEntries", FontSize = 30, FontWeight = FontWeight.SemiBold };
    private readonly TextBox OverviewFile = new() { Name = "OverviewFile", IsReadOnly = true };
    private readonly TabItem MasterDataTab = new() { Name = "MasterDataTab", Header = "Mandanten & Perioden" };
    /// <summary>
    /// MasterData and AccountsData are both MasterDataView instances. They differ only in the
    /// Section they are given, so the same view type serves two tabs.
    /// </summary>
    private readonly MasterDataView MasterData = new() { Name = "MasterData", Section = MasterDataSection.Periods };
    private readonly TabItem AccountsTab = new() { Name = "AccountsTab", Header = "Konten" };
    private readonly MasterDataView AccountsData = new() { Name = "AccountsData", Section = MasterDataSection.Accounts };
    private readonly TabItem BookingTab = new() { Name = "BookingTab", Header = "Buchen" };
    /// <summary>
    /// Starts disabled, so none of the booking inputs or buttons accept input until IsEnabled is
    /// set to true.
    /// </summary>
    private readonly StackPanel BookingPane = new() { Name = "BookingPane", Margin = new Thickness(10), Spacing = 12, IsEnabled = false };
    /// <summary>
    /// Ten characters is exactly the length of the DD.MM.YYYY pattern shown in this field's label.
    /// </summary>
    private readonly TextBox BookingDate = new() { Name = "BookingDate", MaxLength = 10 };
    private readonly TextBox DocumentNumber = new() { Name = "DocumentNumber", MaxLength = 100 };
    private readonly TextBox Description = new() { Name = "Description", MaxLength = 500 };
    /// <summary>
    /// Debit and credit share the free width equally in the two star columns, and the amount gets a
    /// fixed 135-unit third column.
    /// </summary>
    private readonly Grid QuickBookingFields = new() { Name = "QuickBookingFields", ColumnDefinitions = new ColumnDefinitions("*,*,135"), ColumnSpacing = 12 };
    private readonly ComboBox Debit = new() { Name = "Debit", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox Credit = new() { Name = "Credit", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox Amount = new() { Name = "Amount", PlaceholderText = "0,00", MaxLength = 24 };
    /// <summary>
    /// SplitSummary, BookingOriginal, the preview and remove buttons, and UseQuickBooking all start
    /// hidden. They appear only once something makes them visible.
    /// </summary>
    private readonly TextBlock SplitSummary = new() { Name = "SplitSummary", IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock BookingOriginal = new() { Name = "BookingOriginal", IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button ImportDraftOriginal = new() { Name = "ImportDraftOriginal", Content = "Beleg importieren …" };
    private readonly Button ChooseDraftOriginal = new() { Name = "ChooseDraftOriginal", Content = "Archivbeleg wählen …" };
    private readonly Button PreviewDraftOriginal = new() { Name = "PreviewDraftOriginal", Content = "Original ansehen", IsVisible = false };
    private readonly Button RemoveDraftOriginal = new() { Name = "RemoveDraftOriginal", Content = "Aus Entwurf lösen", IsVisible = false };
    private readonly Button UseQuickBooking = new() { Name = "UseQuickBooking", Content = "Zeilenaufteilung verwerfen", IsVisible = false };
    private readonly TabItem JournalTab = new() { Name = "JournalTab", Header = "Journal" };
    private readonly TextBlock JournalHeading = new() { Name = "JournalHeading", Text = "Buchungsjournal", Classes = { "page-title" } };
    private readonly TextBox JournalTerm = new() { Name = "JournalTerm" };
    private readonly TextBox JournalFrom = new() { Name = "JournalFrom", MaxLength = 10 };
    private readonly TextBox JournalTo = new() { Name = "JournalTo", MaxLength = 10 };
    /// <summary>
    /// Hidden at first and marked as a polite live region in CreateJournal, so screen readers
    /// announce its text when it changes.
    /// </summary>
    private readonly TextBlock JournalFilterStatus = new() { Name = "JournalFilterStatus", IsVisible = false, TextWrapping = TextWrapping.Wrap };
    private readonly ListBox Journal = new() { Name = "Journal", Classes = { "table" } };
    /// <summary>
    /// The four journal action buttons start disabled and stay inactive until something enables
    /// them.
    /// </summary>
    private readonly Button JournalDetailsButton = new() { Name = "JournalDetailsButton", Content = "Buchungsdetails …", IsEnabled = false };
    private readonly Button JournalAssignButton = new() { Name = "JournalAssignButton", Content = "Archivbeleg zuordnen …", IsEnabled = false };
    private readonly Button JournalImportButton = new() { Name = "JournalImportButton", Content = "Beleg importieren und zuordnen …", IsEnabled = false };
    private readonly Button JournalExportButton = new() { Name = "JournalExportButton", Content = "Tabelle exportieren …", IsEnabled = false };
    private readonly TabItem BalanceTab = new() { Name = "BalanceTab", Header = "Summen & Salden" };
    private readonly ReportsView BalanceReports = new() { Name = "BalanceReports", Section = ReportSection.TrialBalance };
    private readonly TabItem StatementsTab = new() { Name = "StatementsTab", Header = "Bilanz & GuV" };
    private readonly ReportsView StatementReports = new() { Name = "StatementReports", Section = ReportSection.Statements };
    private readonly TabItem DocumentsTab = new() { Name = "DocumentsTab", Header = "Belege" };
    private readonly DocumentArchiveView DocumentArchive = new() { Name = "DocumentArchive" };
    private readonly TabItem PartnersTab = new() { Name = "PartnersTab", Header = "Kunden/Lieferanten" };
    private readonly PartnersView Partners = new() { Name = "Partners" };
    private readonly TabItem ChartTab = new() { Name = "ChartTab", Header = "Kontenplan & Steuern" };
    private readonly ChartConfigurationView ChartConfiguration = new() { Name = "ChartConfiguration" };
    private readonly TabItem InvoicesTab = new() { Name = "InvoicesTab", Header = "Rechnungen & OP" };
    private readonly InvoicesView Invoices = new() { Name = "Invoices" };
    private readonly TabItem DatevTab = new() { Name = "DatevTab", Header = "DATEV-Datei" };
    private readonly DatevView DatevWorkspace = new() { Name = "DatevWorkspace" };
    private readonly TabItem EInvoicesTab = new() { Name = "EInvoicesTab", Header = "E-Rechnungen" };
    private readonly EInvoicesView EInvoices = new() { Name = "EInvoices" };
    private readonly TabItem BankTab = new() { Name = "BankTab", Header = "Bankdaten" };
    private readonly BankView Bank = new() { Name = "Bank" };
    private readonly TabItem VatTab = new() { Name = "VatTab", Header = "UStVA" };
    private readonly VatView VatWorkspace = new() { Name = "VatWorkspace" };
    private readonly TabItem AssetsTab = new() { Name = "AssetsTab", Header = "Anlagen" };
    private readonly AssetsView Assets = new() { Name = "Assets" };
    private readonly TabItem DunningTab = new() { Name = "DunningTab", Header = "Mahnwesen" };
    private readonly DunningView Dunning = new() { Name = "Dunning" };
    private readonly TabItem BusinessTab = new() { Name = "BusinessTab", Header = "Faktura & Auswertungen" };
    private readonly TabControl BusinessSections = new() { Name = "BusinessSections" };
    private readonly TabItem BillingSection = new() { Name = "BillingSection", Header = "Faktura" };
    private readonly BusinessView Business = new() { Name = "Business" };
    /// <summary>
    /// Unlike BalanceReports and StatementReports, this ReportsView gets no Section, so it keeps
    /// the property's default. It is shown as the second sub-tab of BusinessSections.
    /// </summary>
    private readonly ReportsView Reports = new() { Name = "Reports" };
    private readonly TabItem FileTab = new() { Name = "FileTab", Header = "Einstellungen & Hilfe" };
    /// <summary>
    /// The six entries added in CreateSettings follow the same order as the six settings panels
    /// below, so an index in the list names the matching panel.
    /// </summary>
    private readonly ListBox SettingsSections = new() { Name = "SettingsSections" };
    /// <summary>
    /// Only AppearanceSettings starts visible. The other five section panels begin hidden and lie
    /// on top of it in one Panel.
    /// </summary>
    private readonly StackPanel AppearanceSettings = new() { Name = "AppearanceSettings", Spacing = 12 };
    private readonly ComboBox AppearanceChoice = new() { Name = "AppearanceChoice", MinWidth = 240 };
    private readonly StackPanel NavigationSettings = new() { Name = "NavigationSettings", Spacing = 12, IsVisible = false };
    private readonly WrapPanel TabVisibilityChoices = new() { Name = "TabVisibilityChoices", ItemSpacing = 8, LineSpacing = 5 };
    private readonly ComboBox StartTabChoice = new() { Name = "StartTabChoice", MinWidth = 250 };
    private readonly StackPanel TemplateSettings = new() { Name = "TemplateSettings", Spacing = 12, IsVisible = false };
    private readonly StackPanel UpdateSettings = new() { Name = "UpdateSettings", Spacing = 12, IsVisible = false };
    private readonly TextBlock PackageUpdatesDescription = new() { Name = "PackageUpdatesDescription", Text = "GDesk sucht nach signierten Updates für das installierte Paket. Die Installation erfolgt über die Paketverwaltung.", TextWrapping = TextWrapping.Wrap };
    private readonly Button PackageUpdatesButton = new() { Name = "PackageUpdatesButton", Content = "Programmupdates …" };
    private readonly StackPanel HelpSettings = new() { Name = "HelpSettings", Spacing = 12, IsVisible = false };
    private readonly TextBlock ProgramInformation = new() { Name = "ProgramInformation", TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel SecuritySettings = new() { Name = "SecuritySettings", Spacing = 12, IsVisible = false };
    /// <summary>
    /// A selectable text block, so the user can copy the open file's path.
    /// </summary>
    private readonly SelectableTextBlock ActiveLedgerPath = new() { Name = "ActiveLedgerPath", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock ActiveKeyFingerprint = new() { Name = "ActiveKeyFingerprint", TextWrapping = TextWrapping.Wrap };
    private readonly Button ExportKeyButton = new() { Name = "ExportKeyButton", Content = "Schlüssel exportieren …" };
    private readonly WrapPanel DesktopKeyActions = new() { Name = "DesktopKeyActions", ItemSpacing = 8, LineSpacing = 8 };
    private readonly Button RememberKeyButton = new() { Name = "RememberKeyButton", Content = "Schlüssel auf diesem PC merken" };
    private readonly SelectableTextBlock OpeningBackup = new() { Name = "OpeningBackup", TextWrapping = TextWrapping.Wrap };
    private readonly SelectableTextBlock UpgradeBackup = new() { Name = "UpgradeBackup", TextWrapping = TextWrapping.Wrap };
    private readonly TabItem BatchTab = new() { Name = "BatchTab", Header = "OCR-Stapel" };
    private readonly ReceiptBatchView ReceiptBatch = new() { Name = "ReceiptBatch" };
    private readonly TextBlock StatusLine = new() { Name = "StatusLine", TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Builds the window once: sets size limits and the startup position, adds the style behind the
    /// "heading" class, assembles the content tree, and finally builds the name scope. The name
    /// scope must come last because it can only register elements that already exist in the tree.
    /// </summary>
    private void InitializeLayout()
    {
        Title = "GDesk · lokale Buchhaltung";
        // The background follows the WorkspacePageBrush resource, so it changes whenever that
        // resource changes.
        BindResource(this, BackgroundProperty, "WorkspacePageBrush");
        UseLayoutRounding = true;
        Width = 1200;
        Height = 850;
        MinWidth = 820;
        MinHeight = 570;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A window-level key handler, so the help shortcut reaches the window from whichever
        // control has focus, as long as that control does not handle the key first.
        KeyDown += OpenHelpShortcut;
        // The style targets TextBlocks with the "heading" class, which is the class CreateHeading
        // sets. Every section heading therefore gets 19-point semibold text.
        Styles.Add(new Style(selector => selector.OfType<TextBlock>().Class("heading"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 19d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            },
        });

        // Rows Auto, *, Auto: the banner takes row 0 by default, and OpenPane and LedgerPane both
        // take row 1 and overlap, so only their visibility decides which one the user sees. The
        // status bar takes row 2.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                CreateBanner(),
                CreateOpenPane(),
                CreateLedgerPane(),
                CreateStatusBar(),
            },
        };

        // Controls built in code have no name scope of their own. This one is filled from the
        // finished logical tree and attached to the window.
        var nameScope = new NameScope();
        foreach (var element in this.GetLogicalDescendants().OfType<StyledElement>())
        {
            // Names inside a view loaded from XAML belong to that view's own name scope, so the
            // walk registers a view itself but nothing below it.
            if (element.Name is { } name && element.GetLogicalAncestors().TakeWhile(ancestor => ancestor != this)
                    .All(ancestor => ancestor is not StyledElement owner || NameScope.GetNameScope(owner) is null))
            {
                // Register refuses a second, different element under an existing name, so names
                // outside nested scopes must stay unique.
                nameScope.Register(name, element);
            }
        }

        // The scope is attached first and completed afterwards. After Complete it accepts no more
        // registrations, so controls created later cannot be found through it.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The banner is a DockPanel with help docked right first and the ledger actions docked right
    /// next to it. The product name, added last, fills the remaining width on the left.
    /// </summary>
    private Control CreateBanner()
    {
        var helpButton = new Button { Content = "Hilfe" };
        DockPanel.SetDock(helpButton, Dock.Right);
        helpButton.Click += OpenHelp;
        ToolTip.SetTip(helpButton, "Hilfe (F1)");

        // Target ties the label to the combo box, so the label activates and focuses it, and
        // assistive tools read "Mandant" as the combo's label.
        var companyLabel = new Label { Target = Company, Content = "Mandant", VerticalAlignment = VerticalAlignment.Center };
        BindResource(companyLabel, TemplatedControl.ForegroundProperty, "WorkspaceBannerTextBrush");
        Company.SelectionChanged += SelectCompany;
        Company.ItemTemplate = CreateCompanyTemplate();
        var refreshButton = new Button { Content = "Aktualisieren" };
        refreshButton.Click += RefreshWorkspace;
        var switchButton = new Button { Content = "Datei wechseln …" };
        switchButton.Click += SwitchLedger;

        var ledgerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 8, 0),
            Children = { companyLabel, Company, refreshButton, switchButton },
        };
        DockPanel.SetDock(ledgerActions, Dock.Right);
        // The bindings copy LedgerPane's visibility and enabled state onto this group. It hides
        // and disables along with the ledger pane without any separate toggling code.
        ledgerActions.Bind(Visual.IsVisibleProperty, LedgerPane.GetObservable(Visual.IsVisibleProperty));
        ledgerActions.Bind(InputElement.IsEnabledProperty, LedgerPane.GetObservable(InputElement.IsEnabledProperty));

        var productName = new TextBlock { FontSize = 25, FontWeight = FontWeight.SemiBold, Text = "GDesk" };
        BindResource(productName, TextBlock.ForegroundProperty, "WorkspaceBannerTextBrush");
        var productSubtitle = new TextBlock { Text = "Buchhaltung auf diesem PC · EUR" };
        BindResource(productSubtitle, TextBlock.ForegroundProperty, "WorkspaceBannerMutedBrush");

        var banner = new Border
        {
            Padding = new Thickness(22, 14),
            Child = new DockPanel
            {
                Children =
                {
                    helpButton,
                    ledgerActions,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 3,
                        Children = { productName, productSubtitle },
                    },
                },
            },
        };
        BindResource(banner, Border.BackgroundProperty, "WorkspaceBannerBrush");

        // The dark theme variant scope makes the banner's buttons, combo box and resource lookups
        // resolve against the dark variant, whatever variant the rest of the window uses.
        return new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Dark, Child = banner };
    }

    /// <summary>
    /// Puts OpenPane in row 1 and fills it with the path and key inputs, each followed by its own
    /// picker button, and a wrap panel of file actions.
    /// </summary>
    private Control CreateOpenPane()
    {
        Grid.SetRow(OpenPane, 1);

        var chooseLedgerButton = new Button { Content = "Auswählen" };
        // Column 1 is the Auto column next to the stretching text box, so the button keeps its
        // natural width.
        Grid.SetColumn(chooseLedgerButton, 1);
        chooseLedgerButton.Click += ChooseLedger;
        // Both picker buttons show the same caption. Distinct automation names let screen readers
        // tell the ledger picker from the key picker.
        AutomationProperties.SetName(chooseLedgerButton, "Buchhaltungsdatei auswählen");

        var chooseKeyButton = new Button { Content = "Auswählen" };
        Grid.SetColumn(chooseKeyButton, 1);
        chooseKeyButton.Click += ChooseKey;
        AutomationProperties.SetName(chooseKeyButton, "Schlüsseldatei auswählen");

        var openButton = new Button { Content = "Datei öffnen", Classes = { "accent" } };
        openButton.Click += OpenLedger;
        var createButton = new Button { Content = "Neu anlegen …" };
        createButton.Click += CreateLedger;
        var restoreButton = new Button { Content = "Sicherung wiederherstellen …" };
        restoreButton.Click += RestoreLedger;
        var convertButton = new Button { Content = "Bisherige .db übernehmen …" };
        convertButton.Click += ConvertLedger;
        // These two buttons are fields, while the other actions here are locals. They are wired
        // here because this is where they join the open pane.
        OpenKeyCatalogButton.Click += OpenKeyCatalog;
        OpenUpdatesButton.Click += OpenUpdates;

        OpenPane.Children.Add(CreateHeading("Buchhaltung öffnen"));
        OpenPane.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Wähle die Buchhaltungsdatei. Verschlüsselte Dateien brauchen den hinterlegten Schlüssel oder die passende portable Schlüsseldatei.",
        });
        OpenPane.Children.Add(new Label { Target = LedgerPath, Content = "Buchhaltungsdatei (.ledger)" });
        OpenPane.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { LedgerPath, chooseLedgerButton },
        });
        OpenPane.Children.Add(new Label { Target = KeyPath, Content = "Portable Schlüsseldatei (.ledgerkey), falls benötigt" });
        OpenPane.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { KeyPath, chooseKeyButton },
        });
        // A wrap panel, so the six action buttons flow onto more lines when the pane gets narrower
        // than their total width.
        OpenPane.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children = { openButton, createButton, restoreButton, convertButton, OpenKeyCatalogButton, OpenUpdatesButton },
        });

        return OpenPane;
    }

    /// <summary>
    /// Assigns each tab's content, nests Faktura and Auswertungen in their own TabControl, and then
    /// adds the top-level tabs. SelectTab runs on every change of the selected tab.
    /// </summary>
    private Control CreateLedgerPane()
    {
        Grid.SetRow(LedgerPane, 1);
        LedgerTabs.SelectionChanged += SelectTab;
        AutomationProperties.SetName(LedgerTabs, "Arbeitsbereiche");

        OverviewTab.Content = CreateOverview();
        MasterDataTab.Content = MasterData;
        AccountsTab.Content = AccountsData;
        BookingTab.Content = CreateBookingForm();
        JournalTab.Content = CreateJournal();
        BalanceTab.Content = BalanceReports;
        StatementsTab.Content = StatementReports;
        DocumentsTab.Content = DocumentArchive;
        PartnersTab.Content = Partners;
        ChartTab.Content = ChartConfiguration;
        InvoicesTab.Content = Invoices;
        DatevTab.Content = DatevWorkspace;
        EInvoicesTab.Content = EInvoices;
        BankTab.Content = Bank;
        VatTab.Content = VatWorkspace;
        AssetsTab.Content = Assets;
        DunningTab.Content = Dunning;
        BillingSection.Content = Business;
        // BillingSection is a field, while the Auswertungen tab is built inline without a name, so
        // only the billing sub-tab can be reached by name.
        BusinessSections.Items.Add(BillingSection);
        BusinessSections.Items.Add(new TabItem { Header = "Auswertungen", Content = Reports });
        BusinessTab.Content = BusinessSections;
        FileTab.Content = CreateSettings();
        BatchTab.Content = ReceiptBatch;

        // The order of this array is the order of the tabs on screen. It lists all twenty
        // top-level TabItem fields; BillingSection is not among them because it lives inside
        // BusinessSections.
        foreach (var tab in new[]
        {
            OverviewTab, MasterDataTab, AccountsTab, BookingTab, JournalTab, BalanceTab, StatementsTab,
            DocumentsTab, PartnersTab, ChartTab, InvoicesTab, DatevTab, EInvoicesTab, BankTab, VatTab,
            AssetsTab, DunningTab, BusinessTab, FileTab, BatchTab,
        })
        {
            LedgerTabs.Items.Add(tab);
        }

        // LedgerTabs is the pane's only child, so it fills the whole pane.
        LedgerPane.Children.Add(LedgerTabs);
        return LedgerPane;
    }

    /// <summary>
    /// Three equal star columns give each figure card a third of the width. Disabling horizontal
    /// scrolling makes the content fit the available width, so only vertical scrolling remains.
    /// </summary>
    private Control CreateOverview()
    {
        var figures = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 14 };
        figures.Children.Add(CreateOverviewCard("Konten", OverviewAccounts, 0));
        figures.Children.Add(CreateOverviewCard("Offene Perioden", OverviewPeriods, 1));
        figures.Children.Add(CreateOverviewCard("Journalbuchungen", OverviewEntries, 2));

        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(10),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Ihre lokale Buchhaltung", Classes = { "page-title" } },
                    figures,
                    new Label { Target = OverviewFile, Content = "Datendatei" },
                    OverviewFile,
                },
            },
        };
    }

    /// <summary>
    /// The caller keeps the value TextBlock as a field and updates it later. The card only frames
    /// it under a caption and puts it in the given grid column (0 to 2 here).
    /// </summary>
    private static Border CreateOverviewCard(string caption, TextBlock value, int column)
    {
        var card = new Border
        {
            Padding = new Thickness(18),
            Child = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = caption }, value } },
        };
        Grid.SetColumn(card, column);
        BindResource(card, Border.BackgroundProperty, "WorkspaceTableHeaderBrush");
        return card;
    }

    /// <summary>
    /// Builds the booking form: a header row for date, document number and text (155, 195 and
    /// star-width columns), the quick debit/credit/amount row, the draft-original controls, and the
    /// save and line-editing buttons.
    /// </summary>
    private Control CreateBookingForm()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("155,195,*"), ColumnSpacing = 12 };
        header.Children.Add(CreateField("Datum (TT.MM.JJJJ)", BookingDate, 0));
        header.Children.Add(CreateField("Belegnummer", DocumentNumber, 1));
        header.Children.Add(CreateField("Buchungstext", Description, 2));

        Debit.ItemTemplate = CreateAccountTemplate();
        // Credit takes its item template from Debit through a binding, so any later change to
        // Debit's template also reaches Credit.
        Credit.Bind(ItemsControl.ItemTemplateProperty, Debit.GetObservable(ItemsControl.ItemTemplateProperty));
        QuickBookingFields.Children.Add(CreateField("Sollkonto", Debit, 0));
        QuickBookingFields.Children.Add(CreateField("Habenkonto", Credit, 1));
        QuickBookingFields.Children.Add(CreateField("Betrag in Euro", Amount, 2));

        ImportDraftOriginal.Click += ImportOriginalForDraft;
        ChooseDraftOriginal.Click += ChooseOriginalForDraft;
        PreviewDraftOriginal.Click += PreviewOriginalForDraft;
        RemoveDraftOriginal.Click += ClearOriginalForDraft;

        var postButton = new Button { Content = "Buchung speichern", Margin = new Thickness(0, 8, 0, 0), Classes = { "accent" } };
        postButton.Click += PostBooking;
        var editLinesButton = new Button { Content = "Buchungszeilen bearbeiten …", Margin = new Thickness(0, 4, 0, 0) };
        editLinesButton.Click += EditBookingLines;
        UseQuickBooking.Click += ResetSplitBooking;

        BookingPane.Children.Add(new TextBlock { Text = "Buchung erfassen", Classes = { "page-title" } });
        BookingPane.Children.Add(header);
        BookingPane.Children.Add(QuickBookingFields);
        // SplitSummary and BookingOriginal sit between the quick fields and the buttons. Because
        // they start hidden, the form closes the gap until they are shown.
        BookingPane.Children.Add(SplitSummary);
        BookingPane.Children.Add(BookingOriginal);
        BookingPane.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 6,
            Children = { ImportDraftOriginal, ChooseDraftOriginal, PreviewDraftOriginal, RemoveDraftOriginal },
        });
        BookingPane.Children.Add(postButton);
        BookingPane.Children.Add(editLinesButton);
        BookingPane.Children.Add(UseQuickBooking);

        return new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = BookingPane };
    }

    /// <summary>
    /// Returns a vertical label-and-input pair placed in the given column. The label's Target hands
    /// focus to the input and names it for assistive tools.
    /// </summary>
    private static StackPanel CreateField(string caption, Control input, int column)
    {
        var field = new StackPanel { Children = { new Label { Target = input, Content = caption }, input } };
        Grid.SetColumn(field, column);
        return field;
    }

    /// <summary>
    /// All three filter boxes raise FilterJournal on every text change, so filtering runs on each
    /// keystroke in any box. The returned grid stacks heading, filters, table and actions in rows 0
    /// to 3.
    /// </summary>
    private Control CreateJournal()
    {
        JournalTerm.TextChanged += FilterJournal;
        AutomationProperties.SetName(JournalTerm, "Journal durchsuchen");
        JournalFrom.TextChanged += FilterJournal;
        JournalTo.TextChanged += FilterJournal;
        // Aligning the reset button to the bottom lines it up with the input boxes, which sit
        // under their labels.
        var resetButton = new Button { Content = "Zurücksetzen", VerticalAlignment = VerticalAlignment.Bottom };
        resetButton.Click += ResetJournalSearch;
        AutomationProperties.SetLiveSetting(JournalFilterStatus, AutomationLiveSetting.Polite);

        var filters = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new WrapPanel
                {
                    ItemSpacing = 12,
                    LineSpacing = 6,
                    Children =
                    {
                        new StackPanel { Width = 300, Children = { new Label { Target = JournalTerm, Content = "Suche nach Beleg, Text oder Konto" }, JournalTerm } },
                        new StackPanel { Width = 140, Children = { new Label { Target = JournalFrom, Content = "Von (TT.MM.JJJJ)" }, JournalFrom } },
                        new StackPanel { Width = 140, Children = { new Label { Target = JournalTo, Content = "Bis (TT.MM.JJJJ)" }, JournalTo } },
                        resetButton,
                    },
                },
                JournalFilterStatus,
            },
        };
        // Row 1 of the outer grid. JournalHeading has no row set, so it stays in row 0.
        Grid.SetRow(filters, 1);

        // The amount column header is right-aligned so it lines up over right-aligned figures.
        var amountHeader = CreateColumnHeader("Betrag (EUR)", 3);
        amountHeader.TextAlignment = TextAlignment.Right;
        // Header widths 100, 145, star, 110 and 95 fix the date, number, text, amount and status
        // columns. The star column absorbs any leftover width.
        var tableHeader = new Border
        {
            Classes = { "table-header" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,145,*,110,95"),
                ColumnSpacing = 8,
                Children =
                {
                    CreateColumnHeader("Datum", 0),
                    CreateColumnHeader("Belegnummer", 1),
                    CreateColumnHeader("Text", 2),
                    amountHeader,
                    CreateColumnHeader("Status", 4),
                },
            },
        };

        // Row 1 of the inner table grid, below the header in row 0.
        Grid.SetRow(Journal, 1);
        AutomationProperties.SetName(Journal, "Buchungsjournal");
        Journal.SelectionChanged += SelectJournalEntry;
        // With horizontal scrolling off, items are measured to the list's width rather than given
        // unlimited width, so a star-sized text column can shrink and wrap.
        ScrollViewer.SetHorizontalScrollBarVisibility(Journal, ScrollBarVisibility.Disabled);
        Journal.ItemTemplate = CreateJournalTemplate();

        // Row 2 of the outer grid is the only star row, so the table takes whatever height the
        // filters and the action bar leave.
        var table = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { tableHeader, Journal } };
        Grid.SetRow(table, 2);

        JournalDetailsButton.Click += OpenJournalDetails;
        JournalAssignButton.Click += AssignOriginalToJournal;
        JournalImportButton.Click += ImportOriginalForJournal;
        JournalExportButton.Click += ExportJournal;
        var actions = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 6,
            Children = { JournalDetailsButton, JournalAssignButton, JournalImportButton, JournalExportButton },
        };
        Grid.SetRow(actions, 3);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 10,
            Margin = new Thickness(10),
            Children = { JournalHeading, filters, table, actions },
        };
    }

    private static TextBlock CreateColumnHeader(string text, int column)
    {
        var header = new TextBlock { Text = text };
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// Builds a two-column settings page: the section list on the left (185 units wide) and, on the
    /// right, one scrollable Panel in which the six section panels overlap.
    /// </summary>
    private Control CreateSettings()
    {
        BindResource(SettingsSections, TemplatedControl.BackgroundProperty, "WorkspacePanelBrush");
        AutomationProperties.SetName(SettingsSections, "Einstellungsbereiche");
        SettingsSections.SelectionChanged += SelectSettingsSection;
        foreach (var section in new[] { "Darstellung", "Reiter & Start", "Dokumentvorlagen", "Updates", "Hilfe & Informationen", "Sicherheit" })
        {
            // Plain ListBoxItems in the same order as the panels stacked below, so a selected
            // index maps directly to one panel.
            SettingsSections.Items.Add(new ListBoxItem { Content = section });
        }

        AppearanceChoice.SelectionChanged += SelectAppearance;
        AppearanceSettings.Children.Add(CreateHeading("Darstellung"));
        AppearanceSettings.Children.Add(new Label { Content = "Farbschema", Target = AppearanceChoice });
        AppearanceSettings.Children.Add(AppearanceChoice);

        StartTabChoice.SelectionChanged += SelectStartupTab;
        NavigationSettings.Children.Add(CreateHeading("Reiter und Programmstart"));
        NavigationSettings.Children.Add(TabVisibilityChoices);
        NavigationSettings.Children.Add(new Label { Content = "Nach dem Öffnen einer Buchhaltung anzeigen", Target = StartTabChoice });
        NavigationSettings.Children.Add(StartTabChoice);

        var invoiceTemplatesButton = new Button { Content = "Rechnungsvorlagen …" };
        invoiceTemplatesButton.Click += OpenInvoiceTemplates;
        var dunningTemplatesButton = new Button { Content = "Mahnvorlagen …" };
        dunningTemplatesButton.Click += OpenDunningTemplates;
        TemplateSettings.Children.Add(CreateHeading("Dokumentvorlagen"));
        TemplateSettings.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children = { invoiceTemplatesButton, dunningTemplatesButton },
        });

        PackageUpdatesButton.Click += OpenUpdates;
        UpdateSettings.Children.Add(CreateHeading("Programmupdates"));
        UpdateSettings.Children.Add(PackageUpdatesDescription);
        UpdateSettings.Children.Add(PackageUpdatesButton);

        var helpButton = new Button { Content = "Offline-Hilfe öffnen" };
        helpButton.Click += OpenHelp;
        var termsButton = new Button { Content = "Nutzungsbedingungen lesen" };
        termsButton.Click += OpenTerms;
        var privacyButton = new Button { Content = "Datenschutz lesen" };
        privacyButton.Click += OpenPrivacy;
        HelpSettings.Children.Add(CreateHeading("Hilfe und Informationen"));
        HelpSettings.Children.Add(ProgramInformation);
        HelpSettings.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children = { helpButton, termsButton, privacyButton },
        });

        AutomationProperties.SetName(ActiveLedgerPath, "Geöffnete Buchhaltungsdatei");
        var backupButton = new Button { Content = "Sicherung erstellen …", Classes = { "accent" } };
        backupButton.Click += BackupLedger;
        var restoreButton = new Button { Content = "Sicherung wiederherstellen …" };
        // This button runs the same RestoreLedger handler as the restore button on the open pane.
        restoreButton.Click += RestoreLedger;
        ExportKeyButton.Click += ExportLedgerKey;
        var switchButton = new Button { Content = "Datei wechseln …" };
        // The same SwitchLedger handler as the banner's "Datei wechseln" button, reachable here
        // from the settings page.
        switchButton.Click += SwitchLedger;
        var closeButton = new Button { Content = "Datei schließen" };
        closeButton.Click += CloseLedger;
        RememberKeyButton.Click += ToggleRememberedKey;
        var keyCatalogButton = new Button { Content = "Schlüsselverwaltung …" };
        // Uses the same OpenKeyCatalog handler as OpenKeyCatalogButton on the open pane, but this
        // is a separate button instance placed in DesktopKeyActions.
        keyCatalogButton.Click += OpenKeyCatalog;
        DesktopKeyActions.Children.Add(RememberKeyButton);
        DesktopKeyActions.Children.Add(keyCatalogButton);

        SecuritySettings.Children.Add(CreateHeading("Buchhaltungsdatei"));
        SecuritySettings.Children.Add(ActiveLedgerPath);
        SecuritySettings.Children.Add(ActiveKeyFingerprint);
        SecuritySettings.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children = { backupButton, restoreButton, ExportKeyButton, switchButton, closeButton },
        });
        // DesktopKeyActions is a field, so the remember-key and key-catalog buttons can be shown
        // or hidden together.
        SecuritySettings.Children.Add(DesktopKeyActions);
        SecuritySettings.Children.Add(OpeningBackup);
        SecuritySettings.Children.Add(UpgradeBackup);

        // A plain Panel lays all children over one another at full size, so only the visibility
        // flags decide which section shows.
        var sectionsViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Panel
            {
                Margin = new Thickness(0, 0, 12, 0),
                Children = { AppearanceSettings, NavigationSettings, TemplateSettings, UpdateSettings, HelpSettings, SecuritySettings },
            },
        };
        Grid.SetColumn(sectionsViewer, 1);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("185,*"),
            ColumnSpacing = 18,
            Children = { SettingsSections, sectionsViewer },
        };
        // Row 1 of the page grid, below the page title in row 0.
        Grid.SetRow(body, 1);

        return new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14,
            Children =
            {
                new TextBlock { Text = "Einstellungen & Hilfe", Classes = { "page-title" } },
                body,
            },
        };
    }

    /// <summary>
    /// The status bar has a 1-unit border only on its top edge, which separates it from the content
    /// above. Its line is a polite live region, so screen readers announce each new status text
    /// without cutting off current speech.
    /// </summary>
    private Control CreateStatusBar()
    {
        BindResource(StatusLine, TextBlock.ForegroundProperty, "WorkspaceTextBrush");
        AutomationProperties.SetLiveSetting(StatusLine, AutomationLiveSetting.Polite);

        var statusBar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 8),
            Child = StatusLine,
        };
        Grid.SetRow(statusBar, 2);
        BindResource(statusBar, Border.BackgroundProperty, "WorkspaceSurfaceBrush");
        BindResource(statusBar, Border.BorderBrushProperty, "WorkspaceOutlineBrush");
        return statusBar;
    }

    /// <summary>
    /// The "heading" class picks up the 19-point semibold style that InitializeLayout adds to the
    /// window.
    /// </summary>
    private static TextBlock CreateHeading(string text) => new() { Text = text, Classes = { "heading" } };

    /// <summary>
    /// GetResourceObservable looks up the key from the target's own place in the tree and pushes a
    /// new value whenever the resource or its resolution changes, for example on a theme variant
    /// switch. Binding to it keeps the property current instead of copying the value once.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
