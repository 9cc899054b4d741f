/*
 * Wraps message-box confirmation and delegates error descriptions and unexpected-failure handling
 * to injected callbacks. Without a failure callback, HandleUnexpectedFailure reports false.
 */
using System;
using System.Windows;

namespace RenmeVik.Desktop.Services;

public interface IUserInteraction
{
    bool Confirm(string message);
    string DescribeError(Exception error);
    /// <summary>Records and contains an unlisted command failure after all state/IO guards are unwound.</summary>
    bool HandleUnexpectedFailure(Exception error) => false;
}

public sealed class UserInteraction(Func<Exception, string> describeError,
    Func<Exception, bool>? unexpectedFailure = null) : IUserInteraction
{
    /// <summary>
    /// No is the default button, so pressing Enter declines; only an explicit Yes returns true.
    /// </summary>
    public bool Confirm(string message) => MessageBox.Show(
        System.Windows.Application.Current.MainWindow, message, "GDesk",
        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    public string DescribeError(Exception error) => describeError(error);
    public bool HandleUnexpectedFailure(Exception error) => unexpectedFailure?.Invoke(error) ?? false;
}
