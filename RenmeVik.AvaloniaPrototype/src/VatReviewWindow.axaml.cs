/*
 * Lets the user review how one journal is treated for VAT in a given year. The constructor fills
 * the pickers with the journal's lines, the year's form fields and the payment journals linked to
 * this invoice, then restores the latest saved review for this journal and year. Add checks the
 * input and appends an assignment to an in-memory list. Remove drops the selected assignment, and
 * both refresh the visible list. Save sends the list to the service and closes the window; when
 * the journal is excluded, it sends an empty list instead.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using RenmeVik.Application.Vat;
using RenmeVik.Domain;
using RenmeVik.Domain.Vat;
using System.Collections.Generic;
using System.Linq;

namespace RenmeVik.AvaloniaPrototype;

public partial class VatReviewWindow : LedgerOperationWindow
{
    VatService? service;
    VatWorkspace? workspace;
    VatJournal? journal;
    /// <summary>
    /// Latest review history entry for this journal and year, or null if there is none; its Version
    /// is sent on save, and 0 is sent when no review exists yet.
    /// </summary>
    VatReview? saved;
    int year;
    readonly List<VatAssignment> assignments = [];
    public VatReviewWindow() => InitializeComponent();
    internal VatReviewWindow(VatService service, VatWorkspace workspace, VatJournal journal, int year) : this()
    { this.service = service; this.workspace = workspace; this.journal = journal; this.year = year;
      // LastOrDefault takes the last matching entry in ReviewHistory order, so the most recently
      // appended review wins.
      saved = workspace.ReviewHistory.LastOrDefault(entry => entry.JournalId == journal.Id && entry.Year == year);
      Heading.Text = $"{journal.Number} · {journal.BookingDate:dd.MM.yyyy} · {journal.Description} · UStVA {year} · Steuerfassung {workspace.Policy?.Version}";
      if (saved != null) Heading.Text += $" · bisheriger Prüfstand {saved.Version} zur Steuerfassung {saved.PolicyVersion}";
      Sources.Text = string.Join("\n", journal.Documents.Select(row => row.FileName + " · SHA-256 " + row.Sha256));
      Sources.IsVisible = journal.Documents.Count > 0;
      Line.ItemsSource = journal.Lines.Select(row => new FormChoice<int>(row.Position, $"{row.Position + 1} · {row.AccountNumber} {row.AccountName} · Soll {row.Debit:N2} EUR · Haben {row.Credit:N2} EUR")).ToArray();
      Field.ItemsSource = VatForm.ForYear(year).Fields.Select(row => new FormChoice<string>(row.Code, row.Code + " · " + row.Label)).ToArray();
      // Only payment journals recorded against this invoice are offered. The next line also keeps
      // only those booked in the review year, and it puts a null choice first, so index 0 means no
      // separate payment.
      var validPayments = workspace.Payments.Where(row => row.InvoiceJournalId == journal.Id).Select(row => row.PaymentJournalId).ToHashSet();
      Payment.ItemsSource = workspace.Journals.Where(row => row.BookingDate.Year == year && validPayments.Contains(row.Id)).OrderBy(row => row.BookingDate).Select(row => new FormChoice<System.Guid?>(row.Id, $"{row.BookingDate:dd.MM.yyyy} · {row.Number} · {row.Description}")).Prepend(new FormChoice<System.Guid?>(null, "Ohne separate Zahlungsbuchung")).ToArray();
      Payment.SelectedIndex = 0;
      // The tax date defaults to the booking date only when the booking falls in the review year;
      // otherwise the user has to type one in.
      TaxDate.Text = journal.BookingDate.Year == year ? journal.BookingDate.ToString("dd.MM.yyyy", Program.German) : "";
      Excluded.IsChecked = saved?.Excluded ?? false; Note.Text = saved?.Note; assignments.AddRange(saved?.Assignments ?? []); ReloadAssignments(); }
    /// <summary>
    /// Excluding only hides the pane. The assignments stay in the list, but Save sends none while
    /// the box is checked.
    /// </summary>
    void ChangeExcluded(object? sender, RoutedEventArgs args) { if (AssignmentPane != null) AssignmentPane.IsVisible = Excluded.IsChecked != true; }
    void Add(object? sender, RoutedEventArgs args) { try { if (Line.SelectedItem is not FormChoice<int> source || Field.SelectedItem is not FormChoice<string> field) throw new DomainValidationException("Quellposition und Kennzahl auswählen.");
            // The tax date must fall within the review year. For a 2024 review, 31.12.2023 is
            // rejected with a message rather than stored.
            decimal part = RequiredAmount(Amount.Text); string evidence = Evidence.Text?.Trim() ?? ""; VatCalculator.Money(part); VatCalculator.Text(evidence, 1000); var date = RequiredDate(TaxDate.Text, "Steuerdatum"); if (date.Year != year) throw new DomainValidationException($"Ein Steuerdatum in {year} eingeben.");
            // The payment currently selected is captured with each assignment, so different
            // assignments can point at different payments.
            assignments.Add(new(source.Value, field.Value, date, part, (Payment.SelectedItem as FormChoice<System.Guid?>)?.Value, evidence)); ReloadAssignments(); Assignments.SelectedIndex = assignments.Count - 1; Status.IsVisible = false; }
        catch (DomainValidationException error) { Status.Text = error.Message; Status.IsVisible = true; } }
    /// <summary>
    /// The list box index matches the assignments list, because ReloadAssignments projects it in
    /// the same order.
    /// </summary>
    void Remove(object? sender, RoutedEventArgs args) { if (Assignments.SelectedIndex < 0) return; assignments.RemoveAt(Assignments.SelectedIndex); ReloadAssignments(); }
    /// <summary>
    /// Source positions are stored zero-based and shown one-based, so position 0 appears as
    /// Position 1.
    /// </summary>
    void ReloadAssignments() => Assignments.ItemsSource = assignments.Select(row => $"Position {row.SourcePosition + 1} · Kz {row.Code} · {row.TaxDate:dd.MM.yyyy} · {row.Amount:N2} EUR · {row.Evidence}").ToArray();
    /// <summary>
    /// Saving is refused until the workspace policy is approved. The policy version at save time is
    /// sent along with the prior review version.
    /// </summary>
    async void Save(object? sender, RoutedEventArgs args) { if (service is not { } current || workspace is not { } data || journal is not { } selected) return; await SaveAndCloseAsync(Editor, Status, async () => { var policy = data.Policy; if (policy?.Approved != true) throw new DomainValidationException("Zuerst den Steuerstand freigeben."); bool exclude = Excluded.IsChecked == true; string note = Note.Text?.Trim() ?? ""; await System.Threading.Tasks.Task.Run(() => current.SaveReviewAsync(data.CompanyId, year, selected.Id, saved?.Version ?? 0, policy.Version, exclude, note, exclude ? System.Array.Empty<VatAssignment>() : assignments.ToArray())); return true; } ); }
    void Dismiss(object? sender, RoutedEventArgs args) => Close(); }
