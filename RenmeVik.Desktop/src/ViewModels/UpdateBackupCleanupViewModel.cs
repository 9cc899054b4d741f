/*
 * Lists update backups from the cleanup service and deletes one selected entry after confirmation.
 * Both commands run through Execute, which sets the busy flag, passes the work and a completion
 * message to the injected runner, and turns expected I/O and state errors into a status text with
 * an emptied list.
 */
using System.Collections.ObjectModel;
using RenmeVik.Application.Software;

namespace RenmeVik.Desktop.ViewModels;

public sealed record UpdateBackupItem(UpdateBackup Backup)
{
    public string Date => Backup.CreatedUtc == DateTimeOffset.MinValue ? "—" : Backup.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string Versions => Backup.BaseVersion.Length == 0 ? "Nicht zugeordnet" : Backup.BaseVersion + " → " + Backup.TargetVersion;
    /// <summary>
    /// Entries that cannot be deleted show a fixed text instead of a size.
    /// </summary>
    public string Size => Backup.CanDelete ? FormatBytes(Backup.Bytes) : "Nicht geprüft";
    public string Status => Backup.Status;
    /// <summary>
    /// Values of at least 1 GiB are shown in GiB and smaller ones in MiB, both with two decimals:
    /// 1610612736 bytes gives 1.50 GiB, and 524288 bytes gives 0.50 MiB.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024m / 1024 / 1024:0.00} GiB" : $"{bytes / 1024m / 1024:0.00} MiB";
}

public sealed class UpdateBackupCleanupViewModel : ObservableObject
{
    private readonly UpdateBackupCleanupService service;
    private readonly Func<Func<Task>, string, Task> run;
    private readonly Func<bool> ready;
    private readonly Func<UpdateBackupItem, bool> confirm;
    private UpdateBackupItem? selected;
    private bool busy;
    private string status = "Liste ausdrücklich prüfen. Es wird nichts automatisch gelöscht.";
    public ObservableCollection<UpdateBackupItem> Backups { get; } = [];
    public UpdateBackupCleanupViewModel(UpdateBackupCleanupService service, Func<Func<Task>, string, Task> run, Func<bool> ready, Func<UpdateBackupItem, bool> confirm)
    { this.service = service; this.run = run; this.ready = ready; this.confirm = confirm;
      ScanCommand = new(() => Execute(LoadAsync), () => ready() && !busy);
      DeleteCommand = new(DeleteAsync, () => ready() && !busy && Selected?.Backup.CanDelete == true);
    }
    /// <summary>
    /// Changing the selection refreshes both commands, so Delete is enabled only for a deletable
    /// entry.
    /// </summary>
    public UpdateBackupItem? Selected { get => selected; set { if (Set(ref selected, value)) Refresh(); } }
    public string Status { get => status; private set => Set(ref status, value); }
    public UiCommand ScanCommand { get; }
    public UiCommand DeleteCommand { get; }
    public void Refresh() { ScanCommand.Refresh(); DeleteCommand.Refresh(); }
    private async Task LoadAsync()
    { Backups.Clear(); Selected = null; foreach (var b in await service.ListAsync()) Backups.Add(new(b));
      var cleanable = Backups.Where(x => x.Backup.CanDelete).ToArray();
      Status = Backups.Count == 0 ? "Keine Updatesicherungen neben diesem Programmordner gefunden." : $"{cleanable.Length} von {Backups.Count} Sicherungen bereinigbar · {UpdateBackupItem.FormatBytes(cleanable.Sum(x => x.Backup.Bytes))}. Geschützte Einträge bleiben erhalten.";
    }
    private async Task DeleteAsync()
    { var item = Selected; if (item?.Backup.CanDelete != true || !confirm(item)) return;
      await Execute(async () => { var result = await service.DeleteAsync(item.Backup, true); await LoadAsync();
          // LoadAsync has just replaced Status, so the deletion summary goes in front of the new
          // scan summary.
          Status = $"{UpdateBackupItem.FormatBytes(result.Bytes)} aus {result.Files} technischen Sicherungsdateien endgültig entfernt. Daten, Schlüssel, Einstellungen und eigene Vorlagen bleiben erhalten.\n" + Status; });
    }
    private async Task Execute(Func<Task> action)
    { busy = true; Refresh();
      try
      {
          await run(async () =>
          {
              try { await action(); }
              catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
              { Backups.Clear(); Selected = null; Status = "Bereinigung/Prüfung nicht abgeschlossen: " + ex.Message + " Liste erneut prüfen."; }
          }, "Prüfung/Bereinigung der technischen Updatesicherungen beendet.");
      }
      finally { busy = false; Refresh(); }
    }
}
