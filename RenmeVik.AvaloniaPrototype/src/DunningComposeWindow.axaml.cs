/*
 * Lets a user compose a dunning notice for one item, date and stage, and save it only after
 * previewing and reviewing it. The data constructor fills in the heading and a default deadline.
 * Preview builds a request off the UI thread and shows the generated text. Save persists only a
 * preview whose review box is checked. Editing input discards the preview and resets both
 * checkboxes, so stale text cannot be saved. The preparing flag blocks overlapping previews and
 * holds the window open while one runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Dunning;
using RenmeVik.Domain;
using RenmeVik.Domain.Dunning;

namespace RenmeVik.AvaloniaPrototype;

public partial class DunningComposeWindow : LedgerOperationWindow
{
    private DunningService? service;
    private DunningItem? item;
    private DateOnly date;
    private int stage;
    private DunningPreview? preview;
    private bool preparing;

    public DunningComposeWindow()
    {
        InitializeComponent();
        // Closing is cancelled while a preview is being prepared, and |= keeps a cancellation
        // already set by another handler.
        Closing += (_, args) => args.Cancel |= preparing;
    }

    internal DunningComposeWindow(
        DunningService service,
        DunningItem item,
        DateOnly date,
        int stage) : this()
    {
        this.service = service;
        this.item = item;
        this.date = date;
        this.stage = stage;
        Heading.Text =
            $"{item.Number} · {item.Recipient.Profile.Name} · offen {item.Remaining:N2} EUR · " +
            $"{date:dd.MM.yyyy} · Stufe {stage}";
        // The default deadline is 14 days after the dunning date, so a date on the 1st gives the
        // 15th of the same month.
        Deadline.Text = date.AddDays(14).ToString("dd.MM.yyyy", Program.German);
    }

    private void ChangeInput(object? sender, Avalonia.Controls.TextChangedEventArgs e) => Invalidate();

    private void Invalidate()
    {
        preview = null;
        if (PreviewText is not null)
        {
            PreviewText.Text = null;
        }

        // The controls are checked for null so that Invalidate can run before they are assigned.
        if (Reviewed is null || Repeat is null)
        {
            return;
        }

        Repeat.IsChecked = Reviewed.IsChecked = false;
        Reviewed.IsEnabled = Repeat.IsVisible = false;
    }

    private async void Preview(object? sender, RoutedEventArgs e)
    {
        if (service is not { } current || item is not { } candidate || preparing)
        {
            return;
        }

        // Clearing first means a failed attempt leaves no preview that could be saved.
        Invalidate();
        preparing = true;
        Editor.IsEnabled = false;
        try
        {
            var request = new DunningRequest(
                Guid.NewGuid(),
                candidate.InvoiceId,
                stage,
                date,
                RequiredDate(Deadline.Text, "Zahlungsfrist"),
                Note.Text?.Trim() ?? "");
            preview = await Task.Run(() => current.PreviewAsync(candidate.CompanyId, request));
            PreviewText.Text = preview.Text;
            // The repeat checkbox only appears when the preview input marks the stage as repeated.
            Repeat.IsVisible = preview.Input.RepeatedStage;
            Reviewed.IsEnabled = true;
            Status.IsVisible = false;
        }
        catch (Exception error) when (RenmeVik.Infrastructure.Persistence.LocalStorageErrors.IsExpected(error))
        {
            Status.Text = RenmeVik.Infrastructure.Persistence.LocalStorageErrors.Describe(error);
            Status.IsVisible = true;
        }
        finally
        {
            preparing = false;
            Editor.IsEnabled = true;
        }
    }

    private async void Save(object? sender, RoutedEventArgs e)
    {
        if (service is not { } current || item is not { } candidate)
        {
            return;
        }

        await SaveAndCloseAsync<Guid?>(Editor, Status, async () =>
        {
            // The local copy makes sure the preview that is checked is the same one passed to
            // SaveAsync.
            var prepared = preview;
            if (prepared is null || Reviewed.IsChecked != true)
            {
                throw new DomainValidationException("Bitte eine Vorschau erstellen und prüfen.");
            }

            var repeat = Repeat.IsChecked == true;
            return await Task.Run(() => current.SaveAsync(
                candidate.CompanyId,
                prepared,
                reviewed: true,
                repeat));
        });
    }

    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
