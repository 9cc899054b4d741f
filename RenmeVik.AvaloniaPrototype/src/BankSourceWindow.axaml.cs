/*
 * Shows where one bank import came from: its file, format, account, import time, actor, hash,
 * optional balances and the raw source text.
 */
using Avalonia.Controls;
using RenmeVik.Application.Banking;

namespace RenmeVik.AvaloniaPrototype;

public partial class BankSourceWindow : Window
{
    public BankSourceWindow()
    {
        InitializeComponent();
    }

    internal BankSourceWindow(BankImport import) : this()
    {
        // The stored UTC timestamp is shown in local time.
        Summary.Text = $"""
                       {import.FileName} · {import.Statement.Format} · {import.ExternalAccount}
                       {import.TimestampUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {import.Actor}
                       SHA-256 {import.Sha256}
                       """;

        // The balance line is added only when both opening and closing balances are present, so if
        // either is missing neither is shown.
        if (import.Statement.Opening is { } opening &&
            import.Statement.Closing is { } closing)
        {
            Summary.Text += $"\nAnfangssaldo {opening.ToString("N2", Program.German)} EUR · " +
                            $"Endsaldo {closing.ToString("N2", Program.German)} EUR";
        }

        Source.Text = import.SourceText;
    }

    private void Dismiss(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
