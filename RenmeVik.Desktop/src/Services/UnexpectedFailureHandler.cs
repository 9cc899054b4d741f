/*
 * Handles the first unexpected exception per handler. It stops work, records diagnostics, shows a
 * message naming the opening backup and diagnostic paths, then waits for closeWhenIdle. TryWrite
 * matches the record callback's signature and writes only the version, time, origin, exception
 * type name and HResult, never the message or stack trace.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenmeVik.Desktop.Services;

/// <summary>Writes redacted local diagnostics using no SQLite or logging service that may already be failing.</summary>
public sealed class LocalFailureDiagnostics(string directory)
{
    public string? TryWrite(Exception error, FailureOrigin origin)
    {
        try
        {
            var folder = Path.Combine(directory, "Diagnose");
            Directory.CreateDirectory(folder);
            var now = DateTimeOffset.UtcNow;
            // Millisecond UTC time plus a GUID makes the name unique. CreateNew fails rather than
            // overwrites if a file already exists.
            var path = Path.Combine(folder, "Fehler-"
                + now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture)
                + "Z-" + Guid.NewGuid().ToString("N") + ".txt");
            var text = "GDesk 0.5.8\nUTC=" + now.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                + "\nUrsprung=" + origin + "\nFehlertyp=" + error.GetType().Name + "\nCode="
                + error.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "\n";
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream);
            writer.Write(text);
            writer.Flush();
            stream.Flush(flushToDisk: true); // Crash reports must survive the failing process.
            return path;
        }
        catch (Exception diagnosticError)
            when (diagnosticError is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are swallowed here; other exceptions reach the caller.
            return null; // Never let the failure path itself stop cleanup or shutdown.
        }
    }
}

/// <summary>Shared terminal boundary for desktop, WPF and standalone worker exceptions.</summary>
public sealed class UnexpectedFailureHandler(Action stopWork, Action<string> notify,
    Func<Task> closeWhenIdle, Func<Exception, FailureOrigin, string?> record,
    Func<string?> openingBackup)
{
    private int started;
    public bool HasStarted => Volatile.Read(ref started) != 0;
    /// <summary>
    /// Any of these three types anywhere in the chain makes the error unhandleable, including
    /// inside each inner exception of an AggregateException. For example, Exception(inner:
    /// OutOfMemoryException) gives false, while a plain Exception gives true.
    /// </summary>
    public static bool CanHandle(Exception error) => error switch
    {
        OutOfMemoryException or StackOverflowException or AccessViolationException => false,
        AggregateException aggregate => System.Linq.Enumerable.All(aggregate.InnerExceptions, CanHandle),
        _ => error.InnerException is null || CanHandle(error.InnerException)
    };

    public async Task HandleAsync(Exception error, FailureOrigin origin)
    {
        // The atomic exchange lets only the first caller continue, so failures on several threads
        // produce one message and one shutdown. Later calls return at once without waiting.
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        stopWork();
        var diagnostic = record(error, origin);
        var backup = openingBackup();
        var message = "Ein unerwarteter Programmfehler ist aufgetreten. Weitere Bedienaktionen wurden gesperrt. "
            + "GDesk wird nach Abschluss einer laufenden Operation vorsorglich geschlossen.\n\n"
            + "Ein gestarteter Speichervorgang kann bereits abgeschlossen sein. Nach erneutem Öffnen den "
            + "gespeicherten Stand prüfen und den Vorgang nicht ungeprüft wiederholen. Ungespeicherte Eingaben "
            + "können verloren gehen.\n\n"
            + (backup is null ? "Für diese Sitzung ist keine automatische Öffnungssicherung verfügbar."
                : "Öffnungssicherung (Stand vor dieser Sitzung):\n" + backup)
            + "\n\nEine Wiederherstellung erfolgt nur ausdrücklich als neue Datei mit dem passenden Schlüssel. "
            + "Die aktuelle Datei wird nicht automatisch ersetzt.\n\n"
            + (diagnostic is null ? "Ein technischer Fehlernachweis konnte nicht gespeichert werden."
                : "Lokaler technischer Fehlernachweis ohne Buchhaltungsdaten oder Fehlermeldung:\n" + diagnostic);
        // A null diagnostic or backup path swaps in the sentence saying that item is unavailable.
        notify(message);
        await closeWhenIdle();
    }
}
