/*
 * Runs a supplied text-recognition function for a receipt when the window opens, reports page
 * progress, then shows the recognized text and, if one could be read, a booking suggestion. While
 * work runs, `recognition` holds the active token source. Closing, Escape and the cancel button
 * all lead to CancelRecognition, and a close attempted during recognition is deferred until the
 * finally block closes the window. Applying a suggestion closes the dialog with it as the result.
 * If a draft already exists, the user must first tick the replacement checkbox.
 */
namespace RenmeVik.AvaloniaPrototype;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using RenmeVik.Domain.Documents;
using RenmeVik.Infrastructure.Persistence;

public partial class DocumentOcrWindow : Window
{
    /// <summary>
    /// Non-null only while RecognizeAsync is running. The Closing handler uses it to decide whether
    /// closing must wait.
    /// </summary>
    private CancellationTokenSource? recognition;
    /// <summary>
    /// Records a close attempted during recognition so that the finally block in RecognizeAsync can
    /// repeat it once `recognition` is null again.
    /// </summary>
    private bool closeRequested;
    private readonly bool hasExistingDraft;
    private ReceiptBookingSuggestion? suggestion;

    public DocumentOcrWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// `recognize` gets a page progress reporter and a cancellation token and returns the
    /// recognized pages. Recognition starts on Opened.
    /// </summary>
    internal DocumentOcrWindow(
        string fileName,
        bool hasExistingDraft,
        Func<IProgress<(int Page, int Total)>, CancellationToken, Task<IReadOnlyList<ReceiptPage>>> recognize) : this()
    {
        this.hasExistingDraft = hasExistingDraft;
        FileTitle.Text = fileName;
        ToolTip.SetTip(FileTitle, fileName);
        Opened += async (_, _) => await RecognizeAsync(recognize);
        Closing += (_, e) =>
        {
            if(recognition is null)
            {
                return;
            }

            // Closing is postponed rather than refused: recognition is cancelled, and
            // RecognizeAsync closes the window from its finally block.
            e.Cancel = true;
            closeRequested = true;
            CancelRecognition();
        };
        Closed += (_, _) =>
        {
            Result.Text = null;
        };
    }

    private async Task RecognizeAsync(
        Func<IProgress<(int Page, int Total)>, CancellationToken, Task<IReadOnlyList<ReceiptPage>>> recognize)
    {
        using var cancellation = new CancellationTokenSource();
        recognition = cancellation;
        OcrProgress.IsVisible = CancelButton.IsVisible = true;
        OcrStatus.Text = "Texterkennung für Deutsch und Englisch wird vorbereitet …";
        var progress = new Progress<(int Page, int Total)>(page =>
        {
            // Progress<T> posts reports to the context it was created on, so a report can arrive
            // late. This check stops it from overwriting "Texterkennung abgebrochen." or a final
            // status once cancellation was requested.
            if(ReferenceEquals(recognition, cancellation) && !cancellation.IsCancellationRequested)
            {
                OcrStatus.Text = $"Text wird erkannt · Seite {page.Page} von {page.Total}";
            }
        });

        try
        {
            // Recognition and suggestion extraction run off the UI thread. If the token is
            // cancelled before the task starts, the task is cancelled without running.
            var assessment = await Task.Run<(IReadOnlyList<ReceiptPage> Pages, ReceiptBookingSuggestion? Suggestion)>(async () =>
            {
                var recognized = await recognize(progress, cancellation.Token);
                // Catches a cancellation that `recognize` did not observe itself, before any
                // suggestion is read.
                cancellation.Token.ThrowIfCancellationRequested();
                try
                {
                    return (recognized, ReceiptReader.ReadBookingSuggestion(recognized));
                }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                {
                    // OCR text remains useful even if structured booking proposals are unavailable.
                    return (recognized, null);
                }
            }, cancellation.Token);
            var pages = assessment.Pages;
            var candidate = assessment.Suggestion;
            // A cancel requested after the background work finished still discards its result.
            cancellation.Token.ThrowIfCancellationRequested();

            // Pages with only whitespace do not count. If the count is zero, only the status
            // changes and CopyButton stays disabled.
            var textPages = pages.Count(page => !string.IsNullOrWhiteSpace(page.Text));
            if(textPages == 0)
            {
                OcrStatus.Text = "Auf dem Beleg wurde kein Text erkannt.";
                return;
            }

            // Two pages where the second is empty give "Seite 1\n<text>\n\nSeite 2\nKein Text
            // erkannt.".
            Result.Text = pages.Count == 1
                ? pages[0].Text
                : string.Join(
                    "\n\n",
                    pages.Select(page => $"Seite {page.Number}\n{(page.Text.Length == 0 ? "Kein Text erkannt." : page.Text)}"));
            CopyButton.IsEnabled = true;
            // For example, three pages with text on two give "Text auf 2 von 3 Seiten erkannt.".
            OcrStatus.Text = pages.Count == 1
                ? "Text erkannt."
                : $"Text auf {textPages} von {pages.Count} Seiten erkannt.";
            if(candidate is not null)
            {
                ShowSuggestion(candidate);
            }
            else
            {
                OcrStatus.Text += " Der Buchungsvorschlag konnte nicht ermittelt werden.";
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter limits this branch to cancellation of this window's token. Other
            // cancellations are not caught here.
            OcrStatus.Text = "Texterkennung abgebrochen.";
        }
        catch (Exception exception) when(exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            OcrStatus.Text = "Der Decoder für dieses Belegformat konnte nicht geladen werden.";
        }
        catch (Exception exception) when(LocalStorageErrors.IsExpected(exception) || exception is IndexOutOfRangeException)
        {
            // IndexOutOfRangeException is reported as an unreadable receipt. Other expected
            // storage errors get LocalStorageErrors' description.
            OcrStatus.Text = exception is IndexOutOfRangeException
                ? "Der Beleg konnte für die Texterkennung nicht gelesen werden."
                : LocalStorageErrors.Describe(exception);
        }
        finally
        {
            // Clearing `recognition` lets the Closing handler pass, so the deferred Close below
            // actually closes the window.
            recognition = null;
            OcrProgress.IsVisible = CancelButton.IsVisible = false;
            if (closeRequested)
            {
                Close();
            }
        }
    }

    private void Cancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CancelRecognition();
    }

    private void CloseDialog(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void ShowSuggestion(ReceiptBookingSuggestion proposal)
    {
        suggestion = proposal;
        // Missing fields show "Manuell ergänzen" instead of hiding the row. Dates and amounts are
        // formatted with Program.German.
        SuggestedDate.Text = proposal.Date?.ToString("dd.MM.yyyy", Program.German) ?? "Manuell ergänzen";
        SuggestedNumber.Text = proposal.Number ?? "Manuell ergänzen";
        SuggestedAmount.Text = proposal.Amount?.ToString("0.00", Program.German) ?? "Manuell ergänzen";
        SuggestionPanel.IsVisible = true;
        // With an existing draft, Apply is shown but disabled until ReplaceDraft is checked.
        ReplaceDraft.IsVisible = proposal.HasValues && hasExistingDraft;
        ApplyButton.IsVisible = proposal.HasValues;
        ApplyButton.IsEnabled = proposal.HasValues && !hasExistingDraft;
    }

    private void ConfirmReplacement(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Uses the same rule as ShowSuggestion, with a checked ReplaceDraft lifting the
        // existing-draft restriction.
        ApplyButton.IsEnabled = suggestion is not null &&
                                suggestion.HasValues &&
                                (!hasExistingDraft || ReplaceDraft.IsChecked == true);
    }

    private void ApplySuggestion(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Re-checks IsEnabled so that an unconfirmed replacement or a missing suggestion is never
        // returned.
        if (ApplyButton.IsEnabled && suggestion is not null)
        {
            Close(suggestion);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape)
        {
            return;
        }

        // During recognition, the Closing handler turns this Close into a cancellation.
        e.Handled = true;
        Close();
    }

    private void CancelRecognition()
    {
        var cancellation = recognition;
        // Makes repeated requests, and requests made outside recognition, no-ops.
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        CancelButton.IsEnabled = false;
        OcrStatus.Text = "Texterkennung wird abgebrochen …";
        cancellation.Cancel();
    }

    private async void CopyText(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing when no clipboard is available or there is no recognized text.
        if (Clipboard is not { } clipboard || Result.Text is not { Length: > 0 } text)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
            OcrStatus.Text = "Erkannter Text in die Zwischenablage kopiert.";
        }
        catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException or NotSupportedException)
        {
            OcrStatus.Text = "Die Zwischenablage konnte nicht erreicht werden.";
        }
    }
}
