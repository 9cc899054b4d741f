/*
 * Compile-time constants that identify the software: its product name and version, web addresses
 * for the main site, for updates and for a legacy update mirror, a German notice telling users
 * that online updates are switched off in this configuration, and a legal version string.
 */
namespace RenmeVik.Application.Software;

public static class SoftwareInfo
{
    public const string ProductName="AlvaVan";
    public const string Version="0.5.8";
    public const string Website="https://ledger-vendor.example/";
    public const string UpdatesUnavailableNotice=
        "Onlineupdates sind in dieser Konfiguration deaktiviert. "+
        "Verwenden Sie bei Bedarf das vollständige AlvaVan-Setup oder "+
        "ein manuelles Update von ledger-vendor.example. "+
        "Ihre lokale Buchhaltung bleibt nutzbar.";
    public const string UpdateWebsite="https://ledger-vendor.example/updates/";
    public const string LegacyUpdateWebsite=
        "https://legacy-mirror.example/ledger/";
    public const string LegalVersion="2026-10-31.3";
}
