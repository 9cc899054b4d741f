/*
 * Edits a company's dunning settings: sender details, a review note and one editor row per dunning
 * stage. The internal constructor fills the inputs from the workspace's saved settings, or from
 * defaults built from the company name, in which case it also prefills from the company profile.
 * Save turns the inputs back into settings and passes them, with the workspace revision, to the
 * service inside the base window's save-and-close helper.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Business;
using RenmeVik.Domain.Dunning;
using RenmeVik.Domain.Partners;

namespace RenmeVik.AvaloniaPrototype;

public partial class DunningSettingsWindow : LedgerOperationWindow
{
    private readonly DunningService? service;
    private readonly DunningWorkspace? workspace;
    private readonly CompanyProfile? profile;
    private DunningTemplateEditor[] stages = [];

    /// <summary>
    /// Leaves service and workspace null, so Save returns without doing anything.
    /// </summary>
    public DunningSettingsWindow()
    {
        InitializeComponent();
    }

    internal DunningSettingsWindow(DunningService service, DunningWorkspace workspace, CompanyProfile? profile)
        : this()
    {
        this.service = service;
        this.workspace = workspace;
        this.profile = profile;
        var settings = workspace.Settings ?? DunningRules.Defaults(workspace.CompanyName);
        Sender.Text = settings.Sender;
        Address.Text = settings.Address;
        VatId.Text = settings.VatId;
        Contact.Text = settings.Contact;
        Payment.Text = settings.PaymentInstructions;
        Review.Text = settings.Note;
        // Rows are ordered by stage number; each editor keeps its values until Save reads them
        // back.
        stages = settings.Templates
            .OrderBy(template => template.Stage)
            .Select(template => new DunningTemplateEditor(template))
            .ToArray();
        TemplateRows.ItemsSource = stages;
        ApplyCompanyButton.IsEnabled = profile is not null;
        // Profile data is applied only when nothing has been saved yet, so saved sender details
        // are not overwritten on open.
        if (workspace.Settings is null) ApplyCurrentCompany();
    }

    private void ApplyCompany(object? sender, RoutedEventArgs e)
    {
        ApplyCurrentCompany();
    }

    private void ApplyCurrentCompany()
    {
        // Without a profile the button is disabled and the constructor's call changes nothing.
        if (profile is null) return;
        Sender.Text = profile.LegalName;
        Address.Text = profile.Address;
        VatId.Text = profile.VatId;
        Contact.Text = profile.Contact;
        Payment.Text = profile.Payment;
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service is null || workspace is null) return;
        await SaveAndCloseAsync(Editor, Status, async () =>
        {
            var templates = stages.Select(stage =>
            {
                var stageNumber = stage.Stage;
                var title = stage.Title.Trim();
                var message = stage.Body.Trim();
                // NumberStyles.None accepts plain digits only: "14" parses, while "-3", " 14" or
                // "1,000" fail and abort the whole save with this message.
                if (!int.TryParse(stage.Days, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var days))
                    throw new RenmeVik.Domain.DomainValidationException(
                        "Bitte für jede Stufe die Tage über Fälligkeit eingeben.");
                return new DunningTemplate(stageNumber, title, message, days);
            }).ToArray();
            var next = new DunningSettings(
                Sender.Text?.Trim() ?? string.Empty,
                Address.Text?.Trim() ?? string.Empty,
                Contact.Text?.Trim() ?? string.Empty,
                Payment.Text?.Trim() ?? string.Empty,
                templates,
                Review.Text?.Trim() ?? string.Empty,
                VatIdentity.Normalize(VatId.Text));
            // The service call runs off the UI thread and receives the revision the window was
            // opened with.
            await Task.Run(() => service.SaveSettingsAsync(workspace.CompanyId, workspace.Revision, next));
            return true;
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
