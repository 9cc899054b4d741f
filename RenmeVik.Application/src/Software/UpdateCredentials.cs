/*
 * Holds an update user name and password that are validated on construction, and its string form
 * hides both.
 */
namespace RenmeVik.Application.Software;

public sealed class UpdateCredentials
{
    public UpdateCredentials(string userName, string password)
    {
        // A whitespace-only name fails, and control characters include tab and newline. A password
        // may consist of whitespace but must not be empty, and both values are stored as given.
        if (string.IsNullOrWhiteSpace(userName) || userName.Length > 256 || userName.Contains(':') || userName.Any(char.IsControl))
            throw new ArgumentException("Einen gültigen Update-Benutzernamen ohne Doppelpunkt oder Steuerzeichen eingeben (höchstens 256 Zeichen).");
        if (string.IsNullOrEmpty(password) || password.Length > 1024 || password.Any(char.IsControl))
            throw new ArgumentException("Ein Updatepasswort ohne Steuerzeichen eingeben (höchstens 1024 Zeichen).");
        UserName = userName; Password = password;
    }
    public string UserName { get; }
    public string Password { get; }
    /// <summary>
    /// Returns a fixed text, so neither value appears when the object is formatted.
    /// </summary>
    public override string ToString() => "UpdateCredentials [geschützt]";
}
