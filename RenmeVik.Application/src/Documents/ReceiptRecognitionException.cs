/*
 * IOException subtype for receipt batch failures, with an optional inner cause.
 */
namespace RenmeVik.Application.Documents;

public sealed class ReceiptRecognitionException : IOException
{
    public ReceiptRecognitionException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
