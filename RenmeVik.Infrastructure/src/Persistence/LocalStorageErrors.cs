using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenmeVik.Domain;

namespace RenmeVik.Infrastructure.Persistence;

/// <summary>
/// Sorts failures into expected ones (input, rules, files, keys, the ledger database, the network)
/// that the programs report and survive, and unexpected ones that start recovery. Describe gives the
/// text shown to the user; unexpected failures get a general text without technical details.
/// </summary>
public static class LocalStorageErrors
{
    public static bool IsExpected(Exception error) => error switch
    {
        AggregateException aggregate => aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsExpected),
        OperationCanceledException or DomainValidationException or ArgumentException or IOException
            or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
            or NotSupportedException or SqliteException or DbUpdateException or HttpRequestException
            or CryptographicException or JsonException or Win32Exception => true,
        _ => false
    };

    public static string Describe(Exception error) => error switch
    {
        AggregateException { InnerExceptions.Count: > 0 } aggregate => Describe(aggregate.InnerExceptions[0]),
        OperationCanceledException => "Vorgang abgebrochen.",
        SqliteException sqlite => Describe(sqlite),
        DbUpdateConcurrencyException => "Die Daten wurden inzwischen geändert. Bitte neu laden; es wurde nichts gespeichert.",
        DbUpdateException { InnerException: SqliteException sqlite } => Describe(sqlite),
        DbUpdateException => "Die Änderung konnte nicht gespeichert werden. Bitte neu laden und erneut versuchen.",
        UnauthorizedAccessException => "Kein Zugriff auf diese Datei oder diesen Ordner. Speicherort und Schreibrechte prüfen.",
        // Own update errors carry a status code and a prepared text; connection failures do not.
        HttpRequestException { StatusCode: null } => "Der Updateserver ist nicht erreichbar. Die lokale Buchhaltung bleibt nutzbar.",
        CryptographicException => "Der Schlüssel konnte nicht verarbeitet werden. Bitte die passende Schlüsseldatei auswählen.",
        JsonException => "Eine Einstellungs- oder Austauschdatei ist beschädigt oder hat ein unbekanntes Format.",
        Win32Exception => "Ein benötigtes externes Programm konnte nicht gestartet werden.",
        _ when IsExpected(error) => error.Message,
        _ => "Ein unerwarteter Fehler ist aufgetreten. Der Vorgang wurde nicht abgeschlossen."
    };

    private static string Describe(SqliteException error) => error.SqliteErrorCode switch
    {
        5 or 6 => "Die Datendatei ist gerade durch einen anderen Zugriff belegt. Bitte kurz warten und erneut versuchen.",
        3 or 8 or 23 => "Die Datendatei darf nicht geschrieben werden. Schreibrechte und Speicherort prüfen.",
        10 => "Beim Lesen oder Schreiben der Datendatei ist ein Fehler aufgetreten. Datenträger prüfen.",
        11 => "Die Datendatei ist beschädigt. Bitte eine Sicherung als neue Datei wiederherstellen.",
        13 => "Der Datenträger ist voll. Die Änderung wurde nicht gespeichert.",
        14 => "Die Datendatei konnte nicht geöffnet werden.",
        19 => "Die Änderung verstößt gegen eine Schutzregel der Buchhaltung und wurde nicht gespeichert.",
        // NOTADB: the key does not fit the file, or the file is no ledger at all.
        26 => "Schlüssel und Datei passen nicht zusammen oder die Datei ist keine lesbare Buchhaltungsdatei.",
        var code => $"Die Datendatei konnte nicht verarbeitet werden (SQLite-Fehler {code})."
    };
}
