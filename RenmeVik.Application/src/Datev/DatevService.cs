/*
 * Coordinates DATEV exports between a store and a file writer. Loading and previewing check the
 * company id and settings, then delegate to the store. Exporting has the store prepare an artifact
 * from a preview, while rewriting reads an already logged artifact. Both paths end in one write
 * routine, which opens a write entry in the store, writes the bytes and then closes that entry as
 * succeeded or failed.
 */
using RenmeVik.Domain;
using RenmeVik.Domain.Datev;

namespace RenmeVik.Application.Datev;

public sealed record DatevYear(DateOnly From, DateOnly Until);

public sealed record DatevPreview(
    DatevSettings Settings,
    string SourceHash,
    IReadOnlyList<DatevRow> Rows,
    IReadOnlyList<Guid> OverlappingExports);

public sealed record DatevExportInfo(
    Guid Id,
    DateTime Timestamp,
    string Actor,
    DateOnly From,
    DateOnly Until,
    string Label,
    int RowCount,
    string Sha256,
    string Status,
    string Details);

public sealed record DatevCatalog(
    DatevSource Source,
    IReadOnlyList<DatevExportInfo> Exports,
    DatevSettings LastSettings);

public sealed record DatevArtifact(Guid Id, string Sha256, byte[] Content);

/// <summary>
/// EXTF-Export einschließlich Exportlog und gesichertem Datei-Write.
/// </summary>
public sealed class DatevService
{
    /// <summary>
    /// The store holds the catalog, previews, artifacts and write bookkeeping. Files only puts
    /// bytes on disk.
    /// </summary>
    IDatevStore store;
    IDatevFiles files;

    public DatevService(IDatevStore store, IDatevFiles files)
    {
        this.store = store;
        this.files = files;
    }

    public Task<DatevCatalog> LoadAsync(Guid company, CancellationToken ct = default)
    {
        Require(company);
        return store.LoadAsync(company, ct);
    }

    public Task<DatevPreview> PreviewAsync(
        Guid company, DatevSettings settings, CancellationToken ct = default)
    {
        Require(company);
        // Invalid settings throw here, before the store builds a preview.
        DatevBatch.Validate(settings);
        return store.PreviewAsync(company, settings, ct);
    }

    /// <summary>Schreibt einen Export neu unter frischem Write-Guard und meldet dessen Id.</summary>
    public async Task<Guid> ExportAsync(
        Guid company, DatevPreview preview, string path,
        bool repeatConfirmed, CancellationToken ct = default)
    {
        Require(company);
        // The store builds the artifact from the preview and receives the repeat confirmation
        // unchanged.
        DatevArtifact artifact = await store.PrepareAsync(
            company, preview, repeatConfirmed, ct);
        await WriteAsync(company, artifact, path, ct);
        return artifact.Id;
    }

    /// <summary>Reexport des protokollierten Inhalts (Parität zum Original).</summary>
    public async Task WriteAgainAsync(
        Guid company, Guid export, string path, CancellationToken ct = default)
    {
        Require(company);
        Require(export);
        // The stored content is written as it is, so the new file carries the logged bytes.
        DatevArtifact artifact = await store.ReadArtifactAsync(company, export, ct);
        await WriteAsync(company, artifact, path, ct);
    }

    async Task WriteAsync(Guid company, DatevArtifact artifact, string path,
                          CancellationToken ct)
    {
        // The version returned here must be passed back to FinishWriteAsync to close this same
        // write entry.
        int version = await store.StartWriteAsync(company, artifact.Id, path, ct);
        try
        {
            await files.WriteNewAsync(path, artifact.Content, ct);
        }
        catch
        {
            try
            {
                // CancellationToken.None lets the failure be recorded even when ct caused the
                // write to fail.
                await store.FinishWriteAsync(
                    company, artifact.Id, version, false, CancellationToken.None);
            }
            catch
            {
            }

            // Any error from recording the failure is swallowed, so the caller sees the original
            // write exception.
            throw;
        }

        // Success is recorded only after the file write has completed.
        await store.FinishWriteAsync(
            company, artifact.Id, version, true, CancellationToken.None);
    }

    /// <summary>
    /// Guid.Empty counts as no company or export selected.
    /// </summary>
    static void Require(Guid id)
    {
        if (id == Guid.Empty)
            throw new DomainValidationException("Mandant/Export auswählen.");
    }
}
