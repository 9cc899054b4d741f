using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenmeVik.AvaloniaPrototype;
using RenmeVik.Infrastructure.Software;
using RenmeVik.Tests.Infrastructure;
using UpdateFeed;

namespace RenmeVik.Tests.Jobs;

/// <summary>
/// "Online nach Updates suchen" and "Geprüftes Update herunterladen" against the update feed stand-in (stubs/UpdateFeed),
/// through the source the update window builds with the key the programs embed. A handler connects updates.example to the
/// stand-in's local port and trusts the certificate it wrote out; the packages come from the stand-in's script (dpkg-deb).
/// </summary>
public class ProgramUpdateTests : LedgerFolder
{
    private readonly List<IAsyncDisposable> feeds = [];

    private async Task<HttpUpdateSource> SourceAsync(string package, string signingKey)
    {
        var certificatePath = PathOf(Guid.NewGuid().ToString("N") + ".pem");
        var feed = UpdateFeedServer.Create(package, signingKey, certificatePath, "https://127.0.0.1:0");
        await feed.StartAsync();
        feeds.Add(feed);
        var port = new Uri(feed.Urls.Single()).Port;
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath));
        using var key = typeof(LinuxUpdatesWindow).Assembly.GetManifestResourceStream("RenmeVik.UpdatePublicKey")!;
        return HttpUpdateSource.CreatePublicLinux(await new StreamReader(key).ReadToEndAsync(), new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
            // The stand-in's self-signed certificate is the one trusted root; its name must still match updates.example.
            SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, errors) =>
                (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && presented?.GetRawCertData().SequenceEqual(certificate.RawData) == true }
        });
    }

    [Fact]
    public async Task NewerPackageIsOfferedDownloadedAndVerifiedAndAFeedSignedWithAnotherKeyIsRefused()
    {
        using (var script = System.Diagnostics.Process.Start("bash", [Path.Combine(AppContext.BaseDirectory, "build-packages.sh"), Folder])!)
        {
            await script.WaitForExitAsync();
            Assert.Equal(0, script.ExitCode);
        }
        var update = PathOf("meltevio-linux_1.1.0_amd64.deb");
        var source = await SourceAsync(update, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private-key.pem")));

        var release = (await source.ReadAsync(CancellationToken.None))!;
        Assert.Equal(("1.1.0", true, "SelbenixDesk-1.1.0-linux-x64.deb"), (release.Version, release.Available, release.FileName));
        await source.DownloadLinuxPackageAsync(release, PathOf("download.deb"), CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(PathOf("download.deb")));

        using var other = RSA.Create(3072);
        var forged = await SourceAsync(update, other.ExportPkcs8PrivateKeyPem());
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => forged.ReadAsync(CancellationToken.None));
        Assert.Equal("Die Update-Signatur ist ungültig.", refused.Message);
        foreach (var feed in feeds) await feed.DisposeAsync();
    }

    [Fact]
    public async Task InstalledFilesAreVerifiedFromABaseDirectoryWithItsTrailingSeparatorBelowALinkedFolder()
    {
        Directory.CreateDirectory(PathOf("real/app"));
        Directory.CreateSymbolicLink(PathOf("link"), PathOf("real"));
        File.WriteAllText(PathOf("real/app/RenmeVik.Desktop.exe"), "program");
        var manifest = new ProgramManifest("1.0.0", "win-x64", true,
            [new("RenmeVik.Desktop.exe", 7, Convert.ToHexString(SHA256.HashData("program"u8)))]);

        // The application base directory ends with a separator; folders above it are not checked.
        await IncrementalUpdatePlan.VerifyFilesAsync(PathOf("link/app") + Path.DirectorySeparatorChar, manifest);
    }
}
