// Stand-in for the publisher's update server (https://updates.example/updates/), which is outside
// the project. Given a .deb, it serves the signed Linux feed for it and the package itself, as
// HttpUpdateSource.CreatePublicLinux reads them:
//   GET /updates/stable-linux.json  {"Payload":"<base64 release JSON>","Signature":"<base64>"}
//   GET /updates/<FileName>         the package
// The release names the package's own version (read with dpkg-deb), its size and SHA-256; the
// payload is signed with RSA-PSS/SHA-256 by the stand-in's private key (update-private-key.pem,
// whose public half is RenmeVik.Desktop/update-public-key.pem). HTTPS uses a certificate for
// updates.example that is made at start and written out as PEM, for the run to trust.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace UpdateFeed;

public static class UpdateFeedServer
{
    public const string Host = "updates.example";

    /// <summary>The feed for <paramref name="package"/>, listening on <paramref name="url"/> (https://127.0.0.1:443, or port 0 for any).</summary>
    public static WebApplication Create(string package, string signingKeyPem, string certificatePath, string url)
    {
        package = Path.GetFullPath(package);
        var version = DebField(package, "Version");
        var fileName = $"SelbenixDesk-{version}-linux-x64.deb";
        var bytes = File.ReadAllBytes(package);
        var release = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = version,
            Platform = "linux-x64",
            Published = DateOnly.FromDateTime(DateTime.UtcNow),
            Notes = $"meltevio-linux {version} vom Update-Stand-in",
            Available = true,
            FileName = fileName,
            ByteCount = (long)bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes))
        });
        using var rsa = RSA.Create();
        rsa.ImportFromPem(signingKeyPem);
        var feed = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Payload = Convert.ToBase64String(release),
            Signature = Convert.ToBase64String(rsa.SignData(release, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        });

        var certificate = Certificate();
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.WebHost.UseKestrelHttpsConfiguration().UseUrls(url);
        var app = builder.Build();
        app.MapGet("/updates/stable-linux.json", () => Results.Bytes(feed, "application/json"));
        app.MapGet("/updates/" + fileName, () => Results.Bytes(bytes, "application/vnd.debian.binary-package"));
        return app;
    }

    /// <summary>A self-signed server certificate for updates.example, valid for a week.</summary>
    private static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
    }

    private static string DebField(string package, string field)
    {
        var info = new ProcessStartInfo("dpkg-deb", ["--field", package, field]) { RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        var value = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return process.ExitCode == 0 && value.Length > 0 ? value : throw new InvalidDataException($"{package}: kein Debian-Paket");
    }
}
