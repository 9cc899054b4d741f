/*
 * Shows one journal entry in a dialog with its header, booking lines, any linked original or
 * reversal entry, and attached original documents that can be previewed. Reversal takes two steps:
 * a button reveals date and number inputs, and posting passes both to the supplied reverse
 * callback. When that callback returns a number, the window closes with it as the dialog result.
 * The posting flag is set while the callback runs and blocks both closing and repeated posts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Documents;
using RenmeVik.Application.Workspace;
using RenmeVik.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenmeVik.AvaloniaPrototype;

public partial class JournalDetailsWindow : Window
{
    private Func<Window, DocumentInfo, Task>? preview;
    private Func<DateOnly, string, Task<string?>>? reverse;
    private bool posting;

    public JournalDetailsWindow()
    {
        InitializeComponent();
        // Cancelling Closing while posting keeps the window open until the save finishes.
        Closing += (_, e) => e.Cancel = posting;
    }

    internal JournalDetailsWindow(
        JournalInfo entry,
        JournalInfo? related,
        IReadOnlyList<DocumentInfo> originals,
        Func<Window, DocumentInfo, Task> preview,
        DateOnly? defaultDate,
        Func<DateOnly, string, Task<string?>> reverse)
        : this()
    {
        this.preview = preview;
        this.reverse = reverse;
        EntryNumber.Text = entry.DocumentNumber;
        EntryDateStatus.Text = $"{entry.BookingDate:dd.MM.yyyy} · {entry.Status} · {entry.Total:N2} €";
        EntryDescription.Text = entry.Description;
        // A set ReversesEntryId means this entry is itself a reversal, so the related entry is its
        // original; otherwise the related entry is this entry's reversal.
        RelatedEntry.Text = related is null ? null :
            entry.ReversesEntryId is not null ? "Originalbuchung · " + related.DocumentNumber : "Stornobuchung · " + related.DocumentNumber;
        RelatedEntry.IsVisible = related is not null;
        BookingLines.ItemsSource = entry.Lines;
        OriginalPane.IsVisible = originals.Count > 0;
        Originals.ItemsSource = originals;
        // Preselecting the first document raises SelectOriginal, which sets the preview button; -1
        // leaves nothing selected when the list is empty.
        Originals.SelectedIndex = originals.Count > 0 ? 0 : -1;
        BeginButton.IsVisible = entry.CanReverse;
        ReversalDate.Text = defaultDate?.ToString("dd.MM.yyyy", Program.German);
    }

    private void SelectOriginal(object? sender, SelectionChangedEventArgs e) =>
        PreviewButton.IsEnabled = Originals.SelectedItem is DocumentInfo document
            && DocumentPreviewRenderer.Supports(document.MediaType);

    private async void Preview(object? sender, RoutedEventArgs e)
    {
        if (preview is null || Originals.SelectedItem is not DocumentInfo document) return;
        // Only expected storage errors are caught and shown; any other exception escapes this
        // async void handler.
        try { await preview(this, document); }
        catch (Exception failure) when (LocalStorageErrors.IsExpected(failure)) { ShowStatus(LocalStorageErrors.Describe(failure)); }
    }

    private void BeginReversal(object? sender, RoutedEventArgs e)
    {
        BeginButton.IsVisible = false;
        ReversalPane.IsVisible = PostButton.IsVisible = true;
        ReversalDate.Focus();
    }

    private async void PostReversal(object? sender, RoutedEventArgs e)
    {
        // The flag stops a second click from starting another save while the first is awaited.
        if (posting || reverse is null) return;
        if (!MainWindow.TryReadDate(ReversalDate.Text, out var date))
        {
            ShowStatus("Bitte das Stornodatum im Format TT.MM.JJJJ eingeben.");
            return;
        }
        if (string.IsNullOrWhiteSpace(ReversalNumber.Text))
        {
            ShowStatus("Bitte eine eigene Belegnummer für das Storno eingeben.");
            return;
        }

        posting = true;
        ContentPane.IsEnabled = false;
        ShowStatus("Storno wird gespeichert …");
        string? number = null;
        // The number text is passed as typed, without trimming.
        try { number = await reverse(date, ReversalNumber.Text); }
        catch (Exception failure) when (LocalStorageErrors.IsExpected(failure)) { ShowStatus(LocalStorageErrors.Describe(failure)); }
        finally
        {
            // Resetting in finally re-enables the form after a failure; number then stays null, so
            // the window stays open.
            posting = false;
            ContentPane.IsEnabled = true;
        }
        if (number is not null) Close(number);
    }

    private void ShowStatus(string message)
    {
        Status.Text = message;
        Status.IsVisible = true;
    }

    /// <summary>
    /// Closes without a result, unlike a successful reversal.
    /// </summary>
    private void Dismiss(object? sender, RoutedEventArgs e) => Close();
}
