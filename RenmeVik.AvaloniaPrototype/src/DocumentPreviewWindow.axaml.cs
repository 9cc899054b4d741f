/*
 * Shows a stored document in a modal window, one rendered page at a time. ShowOriginalAsync reads
 * the document off the UI thread and opens the window as a dialog, and the Opened handler renders
 * page 0. The page buttons and the Up/Down keys go through NavigateAsync into RenderAsync, which
 * renders on a background task, swaps in the new bitmap and records the page index and page count
 * that UpdateControls and UpdateZoom read. Closing the window clears the content, and a render
 * still in progress then discards its result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using RenmeVik.Application.Documents;
using RenmeVik.Infrastructure.Persistence;

namespace RenmeVik.AvaloniaPrototype;

public partial class DocumentPreviewWindow : Window
{
    /// <summary>
    /// Also acts as the open-window flag: Closed sets it to null, and RenderAsync checks it after
    /// awaiting to decide whether to touch the UI.
    /// </summary>
    byte[]? original;
    private Bitmap? bitmap;
    private int currentPage;
    private int pageCount;
    /// <summary>
    /// Blocks overlapping renders, so a request made while one is running is dropped rather than
    /// queued.
    /// </summary>
    private bool rendering;

    internal static async Task ShowOriginalAsync(Window owner, DocumentService documents, Guid company, Guid documentId)
    {
        var document = await Task.Run(() => documents.ReadAsync(company, documentId));
        var preview = new DocumentPreviewWindow(document.FileName, document.MediaType, document.CopyContent());
        await preview.ShowDialog(owner);
    }

    public DocumentPreviewWindow() => InitializeComponent();

    readonly string mediaType = "";

    internal DocumentPreviewWindow(string fileName, string mediaType, byte[] contents) : this()
    {
        this.mediaType = mediaType;
        original = contents;
        FileTitle.Text = fileName;
        ToolTip.SetTip(FileTitle, fileName);
        // Recomputes the zoomed size whenever the viewport is resized, because the zoom factor
        // depends on the viewport bounds.
        Viewport.SizeChanged += (_, _) => UpdateZoom();
        Opened += async (_, _) => await RenderAsync(0);
        Closed += (_, _) =>
        {
            original = null;
            ReplaceImage(null);
        };
    }

    private async void PreviousPage(object? sender, RoutedEventArgs e) => await NavigateAsync(-1);
    private async void NextPage(object? sender, RoutedEventArgs e) => await NavigateAsync(1);
    private void ClosePreview(object? sender, RoutedEventArgs e) => Close();

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        else if (e.Key is Key.Up or Key.Down && pageCount > 1)
        {
            // Up/Down are handled only when there is more than one page, so a single-page preview
            // leaves these keys unhandled.
            e.Handled = true;
            await NavigateAsync(e.Key == Key.Down ? 1 : -1);
        }
    }

    private Task NavigateAsync(int offset)
    {
        // Out-of-range targets do nothing. For example, on page 0 an offset of -1 gives -1 and
        // returns a completed task. Because pageCount is 0 before the first render, any navigation
        // before then is ignored.
        var page = currentPage + offset;
        return page < 0 || page >= pageCount ? Task.CompletedTask : RenderAsync(page);
    }

    private async Task RenderAsync(int requestedPage)
    {
        // The snapshot keeps the bytes for the background render even if Closed nulls the field
        // meanwhile.
        var bytes = original;
        if (rendering || bytes is null) return;
        rendering = true;
        // Runs while rendering is true, so all navigation and zoom buttons turn disabled for the
        // duration.
        UpdateControls();
        ShowMessage("Vorschau wird geladen …");
        try
        {
            var kind = mediaType;
            var preview = await Task.Run(() => DocumentPreviewRenderer.Render(bytes, kind, requestedPage));
            // If the window closed during the render, the new image is disposed here instead of
            // being shown.
            if (original is null) { preview.Image.Dispose(); return; }
            ReplaceImage(preview.Image);
            currentPage = requestedPage;
            pageCount = preview.PageCount;
            UpdateZoom();
            // Scrolls back to the top-left corner for the newly shown page.
            Viewport.Offset = new Avalonia.Vector();
            MessageBox.IsVisible = false;
        }
        catch (InvalidDataException ex)
        {
            if (original is not null) ShowMessage(ex.Message);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            if (original is not null) ShowMessage("Der Decoder für dieses Belegformat konnte nicht geladen werden.");
        }
        catch (Exception ex) when (LocalStorageErrors.IsExpected(ex) || ex is IndexOutOfRangeException)
        {
            if (original is not null) ShowMessage("Dieser Beleg konnte nicht als Vorschau angezeigt werden.");
        }
        finally
        {
            rendering = false;
            if (original is not null) UpdateControls();
        }
    }

    private void ReplaceImage(Bitmap? image)
    {
        PageImage.Source = image;
        // The new source is assigned before the old bitmap is disposed, so the image control is
        // never left pointing at a disposed bitmap.
        bitmap?.Dispose();
        bitmap = image;
    }

    private void UpdateControls()
    {
        PageNavigation.IsVisible = pageCount > 1;
        // Shows the zero-based index as a one-based page number.
        PageNumber.Text = $"Seite {currentPage + 1} von {pageCount}";
        PreviousButton.IsEnabled = !rendering && currentPage > 0;
        NextButton.IsEnabled = !rendering && currentPage + 1 < pageCount;
        ZoomButton.IsEnabled = !rendering && bitmap is not null;
    }

    private void ToggleZoom(object? sender, RoutedEventArgs e)
    {
        UpdateZoom();
        Viewport.Offset = new Avalonia.Vector();
    }

    private void UpdateZoom()
    {
        var zoom = ZoomButton.IsChecked == true;
        Viewport.HorizontalScrollBarVisibility = Viewport.VerticalScrollBarVisibility = zoom ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        ZoomButton.Content = zoom ? "Ganze Seite" : "Vergrößern";
        if (zoom && bitmap is not null)
        {
            // Scales the page to fit the viewport minus a 24-pixel margin, with Math.Max keeping
            // each ratio positive in a tiny viewport. For a 824×624 viewport and a 1600×1200
            // bitmap, fit = min(800/1600, 600/1200) = 0.5, and the zoomed width is 1600·0.5·1.65 =
            // 1320.
            var fit = Math.Min(Math.Max(1, Viewport.Bounds.Width - 24) / bitmap.Size.Width, Math.Max(1, Viewport.Bounds.Height - 24) / bitmap.Size.Height);
            PageImage.Width = bitmap.Size.Width * fit * 1.65d;
            PageImage.Height = bitmap.Size.Height * fit * 1.65d;
        }
        else
        {
            // NaN clears any explicit size, so layout sizes the image again in whole-page mode.
            PageImage.Width = PageImage.Height = double.NaN;
        }
    }

    private void ShowMessage(string text)
    {
        Message.Text = text;
        MessageBox.IsVisible = true;
    }
}
