/*
 * Guards every online update action with two checks in a fixed order: updates must be enabled,
 * then the stored consent receipt must match the current legal documents. The consent store is
 * read again on each guarded call, and AcceptAsync writes the receipt that IsAcceptedAsync checks.
 * CheckAsync obtains releases from the source. The static helpers compare a release with the fixed
 * installed version and pick an installer, and the download methods check those choices again
 * before delegating.
 */
namespace RenmeVik.Application.Software;

public sealed class SoftwareService
{
    private readonly IConsentStore consent;
    private readonly LegalDocuments documents;
    private readonly IUpdateSource updates;
    /// <summary>
    /// This store is optional. When it is null, saving or clearing credentials throws and
    /// HasSavedUpdateAccess is false.
    /// </summary>
    private readonly IUpdateAccessStore? access;
    public SoftwareService(IConsentStore consent, LegalDocuments documents, IUpdateSource updates, IUpdateAccessStore? access = null) { this.consent = consent; this.documents = documents; this.updates = updates; this.access = access; }
    public LegalDocuments Documents => documents;
    public bool UpdatesEnabled => updates.IsEnabled;
    public bool CanConfigureUpdateAccess => UpdatesEnabled && access is not null;
    public bool HasSavedUpdateAccess => UpdatesEnabled && access?.HasCredentials == true;
    /// <summary>
    /// The credentials are built only after both checks pass, so an invalid user name or password
    /// raises ArgumentException only at that point.
    /// </summary>
    public async Task SaveUpdateAccessAsync(string userName, string password, CancellationToken ct = default)
    { RequireUpdates(); await RequireConsent(ct); if (access is null) throw new InvalidOperationException("Der lokale Updatezugang ist nicht verfügbar."); await access.SaveAsync(new UpdateCredentials(userName, password), ct); }
    public async Task ClearUpdateAccessAsync(CancellationToken ct = default)
    { RequireUpdates(); await RequireConsent(ct); if (access is null) throw new InvalidOperationException("Der lokale Updatezugang ist nicht verfügbar."); await access.ClearAsync(ct); }
    public async Task<bool> IsAcceptedAsync(CancellationToken ct=default) {
        var c = await consent.ReadAsync(ct);
        // A receipt is accepted only if its version equals the current one and its hash pair
        // matches, either exactly or through MatchesReviewedEditorialPredecessor. AcceptedUtc must
        // also lie after the Unix epoch and at most five minutes past the current UTC time: a
        // receipt stamped now plus four minutes passes, one stamped now plus six minutes fails.
        return c is not null && c.Version==documents.Version && (EqualsHash(c, documents) || MatchesReviewedEditorialPredecessor(c)) && c.AcceptedUtc>DateTimeOffset.UnixEpoch && c.AcceptedUtc<=DateTimeOffset.UtcNow.AddMinutes(5);
    }
    /// <summary>
    /// Applies only for one fixed current version. If the current hash pair equals the first listed
    /// pair, any of the three saved pairs qualifies. Otherwise the current privacy hash must equal
    /// one fixed value, and the current terms hash decides which saved pairs qualify; any other
    /// terms hash gives false.
    /// </summary>
    private bool MatchesReviewedEditorialPredecessor(ConsentReceipt saved)
    {
        if (documents.Version != "2026-10-31.3") return false;
        bool firstOnline = saved.TermsHash == "87C0C0C06F80E23215B41AE2318E94AE552C622A00E1B4606438BF6F94C92621" && saved.PrivacyHash == "141D227C038F21F0F0A0F48F029B0FDC8998BCCA2E9E182107EC26E34CCAC3C6";
        bool secondOnline = saved.TermsHash == "4245060345B14D9FA6831F3B8973D956F2CEF61D41965CD5ABB556A7FF705FF9" && saved.PrivacyHash == "8FACA41DEB7D521A975F2B431070C8E4DB5CA29F0144C79032A3193B590CB217";
        bool refinedTerms = saved.TermsHash == "6061417487D3497F8CFF9EA006115D968EE6BCC5E3B204DBD7532008ACC689D4" && saved.PrivacyHash == "8FACA41DEB7D521A975F2B431070C8E4DB5CA29F0144C79032A3193B590CB217";
        if (documents.TermsHash == "D7EFF1493DAA444C7566579AA7374D03C4899048AD2BE2D76DAE02D52D373842" && documents.PrivacyHash == "2984BB8B15629031419F0BAD59197F836E5633653445C62AB2492669D53D73BA") return firstOnline || secondOnline || refinedTerms;
        if (documents.PrivacyHash != "8FACA41DEB7D521A975F2B431070C8E4DB5CA29F0144C79032A3193B590CB217") return false;
        return documents.TermsHash switch { "4245060345B14D9FA6831F3B8973D956F2CEF61D41965CD5ABB556A7FF705FF9" => firstOnline, "6061417487D3497F8CFF9EA006115D968EE6BCC5E3B204DBD7532008ACC689D4" => firstOnline || secondOnline, _ => false };
    }
    public async Task AcceptAsync(bool terms,bool privacy,CancellationToken ct=default){ if(!terms||!privacy)throw new InvalidOperationException("Nutzungsbedingungen und Datenschutzhinweise jeweils ausdrücklich bestätigen.");await consent.WriteAsync(new(documents.Version,documents.TermsHash,documents.PrivacyHash,DateTimeOffset.UtcNow),ct);}
    public async Task<UpdateRelease> CheckAsync(CancellationToken ct = default) { RequireUpdates(); await RequireConsent(ct); return await updates.ReadAsync(ct); }
    /// <summary>
    /// Version is read only when Available is true, and Version.Parse throws on a null or malformed
    /// string. For example, "0.6.0" counts as newer than "0.5.8", but "0.5.8" does not.
    /// </summary>
    public static bool IsNewer(UpdateRelease release) => release.Available && Version.Parse(release.Version!) > Version.Parse("0.5.8");
    public static UpdateInstaller? SelectInstallation(UpdateRelease release)
    {
        // A non-empty incremental list takes precedence, and SingleOrDefault returns null when no
        // entry is based on 0.5.8 and throws when several are. Without such a list, the plain
        // installer qualifies only if it has no base version or that same base version.
        if (release.IncrementalInstallers is { Count: > 0 }) return release.IncrementalInstallers.SingleOrDefault(x => x.BaseVersion == "0.5.8");
        return release.Installer?.BaseVersion is null or "0.5.8" ? release.Installer : null;
    }
    public static UpdateInstaller? FullInstallation(UpdateRelease release)
    {
        // A dedicated full installer comes first. Otherwise the plain installer counts as full
        // only when it has no base version.
        if (release.FullInstaller is { } full) return full;
        return release.Installer?.BaseVersion is not null ? null : release.Installer;
    }
    public async Task DownloadInstallationAsync(UpdateRelease release, UpdateInstaller installer, string path, CancellationToken ct = default)
    {
        RequireUpdates(); await RequireConsent(ct);
        if (!IsNewer(release)) throw new InvalidOperationException("Zuerst ein neueres Update prüfen.");
        // A full installer must equal what FullInstallation picks. It then downloads through the
        // full or the plain channel, depending on which release field it matches.
        if (installer.BaseVersion is null) { if (installer != FullInstallation(release)) throw new InvalidOperationException("Vollständiges Installationsangebot stimmt nicht."); if (installer == release.FullInstaller) await updates.DownloadFullInstallerAsync(release, path, ct); else await updates.DownloadInstallerAsync(release, path, ct); }
        else { if (installer.BaseVersion != "0.5.8") throw new InvalidOperationException("Inkrementelles Update passt nicht zur Ausgangsversion."); if (installer == release.Installer) await updates.DownloadInstallerAsync(release, path, ct); else if (release.IncrementalInstallers?.Contains(installer) == true) await updates.DownloadIncrementalAsync(release, installer, path, ct); else throw new InvalidOperationException("Inkrementelles Update zuerst prüfen."); }
    }
    public async Task DownloadAsync(UpdateRelease release,string path,CancellationToken ct=default){RequireUpdates();await RequireConsent(ct);if(!IsNewer(release))throw new InvalidOperationException("Zuerst ein verfügbares neueres Update prüfen.");await updates.DownloadAsync(release,path,ct);}
    public async Task DownloadInstallerAsync(UpdateRelease release,string path,CancellationToken ct=default){RequireUpdates();await RequireConsent(ct);if(!IsNewer(release)||release.Installer is null)throw new InvalidOperationException("Zuerst ein neueres installierbares Update prüfen.");await updates.DownloadInstallerAsync(release,path,ct);}
    /// <summary>
    /// Callers run this before RequireConsent, so a disabled configuration fails without reading
    /// the consent store.
    /// </summary>
    private void RequireUpdates() { if (!UpdatesEnabled) throw new InvalidOperationException("Onlineupdates sind in dieser Konfiguration deaktiviert. Verwenden Sie bei Bedarf das vollständige AlvaVan-Setup oder ein manuelles Update von meltevio.example. Ihre lokale Buchhaltung bleibt nutzbar."); }
    private async Task RequireConsent(CancellationToken ct) { if (!await IsAcceptedAsync(ct)) throw new InvalidOperationException("Zuerst die aktuellen Nutzungsbedingungen und Datenschutzhinweise bestätigen."); }
    private bool EqualsHash(ConsentReceipt c,LegalDocuments d)=>c.TermsHash==d.TermsHash&&c.PrivacyHash==d.PrivacyHash;
}
