/*
 * Fetches a signed update manifest over HTTPS, checks its RSA-PSS signature and its contents, and
 * then downloads the package or installer files it names into new local files. ReadAsync must run
 * first. It stores the validated release in a field, and each download method compares its
 * argument with that stored value and refuses otherwise. A package feed (Windows, Deb or Rpm)
 * selects the manifest file name, the expected platform and the allowed file name patterns.
 * Requests go either to a fixed public root without credentials or to a legacy root that may add
 * Basic authentication from an access store.
 */
using RenmeVik.Application.Software;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenmeVik.Infrastructure.Software;
/// <summary>
/// Wire form of the manifest. Both values are Base64 text, and the signature covers the decoded
/// payload bytes, not the JSON text.
/// </summary>
public sealed record SignedUpdate(string Payload, string Signature);
public sealed class HttpUpdateSource:IUpdateSource, IDisposable
{
    /// <summary>Öffentliche, signierte Update-Infrastruktur.
    /// Nur diese exakte HTTPS-Adresse wird verwendet.</summary>
    public static HttpUpdateSource CreatePublic(
        string publicKey,
        HttpMessageHandler? handler = null)
    {
        // Redirects, cookies and default credentials are switched off, so requests cannot follow a
        // redirect or carry ambient credentials. The private constructor repeats this for any
        // HttpClientHandler, including one passed in.
        var messageHandler = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null
        };
        // The constructor accepts publicDirectory only together with this exact root and no access
        // store. This path keeps the Windows feed.
        return new(
            publicKey,
            messageHandler,
            new Uri("https://updates.example/updates/"),
            publicDirectory: true);
    }

    /// <summary>
    /// The Linux factories call the private constructor directly because only it can choose the Deb
    /// or Rpm feed. A plain HttpClientHandler is hardened there.
    /// </summary>
    public static HttpUpdateSource CreatePublicLinux(
        string publicKey,
        HttpMessageHandler? handler = null)
        => new(
            publicKey,
            handler ?? new HttpClientHandler(),
            new Uri("https://updates.example/updates/"),
            access: null,
            publicDirectory: true,
            PackageFeed.Deb);

    /// <summary>
    /// The RPM feed reads its own manifest and requires an RPM release field in every available
    /// release.
    /// </summary>
    public static HttpUpdateSource CreatePublicLinuxRpm(
        string publicKey,
        HttpMessageHandler? handler = null)
        => new(
            publicKey,
            handler ?? new HttpClientHandler(),
            new Uri("https://updates.example/updates/"),
            access: null,
            publicDirectory: true,
            PackageFeed.Rpm);

    private readonly HttpClient client;
    private readonly string publicKey;
    private readonly Uri root;
    /// <summary>
    /// Set only after a manifest passes both the signature check and Validate, and cleared at the
    /// start of each ReadAsync. Every download method requires its release argument to equal this
    /// value.
    /// </summary>
    private UpdateRelease? verified;
    private readonly IUpdateAccessStore? access;
    private readonly bool publicDirectory;
    private readonly PackageFeed packageFeed;
    /// <summary>
    /// Legacy mode uses a fixed root and a hardened handler, and optionally an access store that
    /// supplies Basic credentials per request.
    /// </summary>
    public HttpUpdateSource(string publicKey,IUpdateAccessStore? access=null):this(publicKey,
        new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false,
        Credentials=null},new Uri("https://legacy-updates.example/ledger/"),access)
    {}
    public HttpUpdateSource(string publicKey, HttpMessageHandler handler):this(
        publicKey,handler,new Uri("https://legacy-updates.example/ledger/"))
    {}
    /// <summary>
    /// Callers of this constructor always get the Windows feed.
    /// </summary>
    public HttpUpdateSource(string publicKey,HttpMessageHandler handler,Uri root,
        IUpdateAccessStore? access=null, bool publicDirectory=false):this(
        publicKey,handler,root,access,publicDirectory,PackageFeed.Windows) {}

    private HttpUpdateSource(string publicKey,HttpMessageHandler handler,Uri root,
        IUpdateAccessStore? access,bool publicDirectory,PackageFeed packageFeed)
    {
        // The root must end in '/' so that new Uri(root, relative) resolves below it. Without the
        // slash, the last path segment would be replaced rather than extended.
        if(root.Scheme!=Uri.UriSchemeHttps||root.Query.Length!=0||root.Fragment.Length!=0||
            root.UserInfo.Length!=0||!root.AbsolutePath.EndsWith('/'))throw new ArgumentException(
            "Updatequelle muss eine feste HTTPS-Adresse sein.");
        // Stored credentials may only ever be sent to the legacy root.
        if(access is not null&&root!=new Uri("https://legacy-updates.example/ledger/"))throw new ArgumentException(
            "Alte Updatezugangsdaten dürfen ausschließlich für ihren bisherigen Ursprung verwendet werden.");
        // Public mode forbids credentials and accepts only the one public root.
        if(publicDirectory)if(access is not null||root!=new Uri("https://updates.example/updates/"))
            throw new ArgumentException("Öffentliche Updates verwenden ausschließlich den festgelegten HTTPS-Pfad ohne Anmeldung.");
        this.publicDirectory=publicDirectory;
        this.packageFeed=packageFeed;
        this.root=root;this.publicKey=publicKey;this.access=access;
        // A handler passed in is hardened too. Other HttpMessageHandler types are used as given.
        if(handler is HttpClientHandler h){h.AllowAutoRedirect=false;h.UseCookies=false;
            h.UseDefaultCredentials=false;h.Credentials=null;}
        // The ten-minute client timeout leaves room for large package downloads, while ReadAsync
        // sets its own shorter limit.
        client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(10)};
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelbenixDesk");
    }
    public async Task<UpdateRelease?> ReadAsync(CancellationToken ct)
    {
        // Cleared before any network work, so a failed or cancelled read leaves no earlier release
        // downloadable.
        verified=null;
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The manifest read is cut off after 20 seconds, or earlier if the caller cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // Only the Windows feed on the legacy root resolves the manifest under an extra "updates/"
        // segment of the root.
        string file=packageFeed switch
        {
            PackageFeed.Deb => "stable-linux.json",
            PackageFeed.Rpm => "stable-linux-rpm.json",
            _ => publicDirectory ? "stable.json" : "updates/stable.json"
        };
        using var request=await CreateRequestAsync(file,timeout.Token);
        // ResponseHeadersRead lets ReadBounded stop before a large body is fully buffered.
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        EnsureResponse(response);
        // The whole signed envelope may be at most 64 KiB.
        byte[] bytes=await ReadBounded(response,65536,timeout.Token);
        // JSON, Base64, cryptographic and argument errors from this block are rewrapped as one
        // InvalidDataException with the cause kept inside. HTTP failures above pass through
        // unchanged.
        try
        {
            var signed=JsonSerializer.Deserialize<SignedUpdate>(bytes)??throw new InvalidDataException();
            byte[] payload=Convert.FromBase64String(signed.Payload);
            // A decoded payload of at most 32 KiB still fits the 64 KiB envelope after Base64
            // expansion, which is about 43.7 KB.
            if(payload.Length>32768)throw new InvalidDataException();
            using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);
            if(!rsa.VerifyData(payload,Convert.FromBase64String(signed.Signature),
                HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new InvalidDataException(
                    "Die Update-Signatur ist ungültig.");
            // The release is deserialized only from bytes whose signature has already been
            // verified.
            var release=JsonSerializer.Deserialize<UpdateRelease>(payload)??throw new InvalidDataException();
            Validate(release);verified=release;return release;
        }
        catch(Exception ex) when(ex is JsonException or FormatException or CryptographicException or ArgumentException)
        {throw new InvalidDataException("Die Updateinformationen sind ungültig oder nicht vom Herausgeber bestätigt.",ex);}
    }
    private void Validate(UpdateRelease r)
    {
        // The product prefix in expected file names depends on the public or legacy mode, not on
        // the feed.
        string product=publicDirectory?"SelbenixDesk":"RenmeVik";
        string expectedPlatform=packageFeed==PackageFeed.Windows
            ? "win-x64" : "linux-x64";
        if(!Regex.IsMatch(r.Version??"",@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")||
            !Version.TryParse(r.Version,out _)||r.Platform!=expectedPlatform||
            r.Published==default||r.Published>DateOnly.FromDateTime(DateTime.UtcNow.AddDays(1))||
            string.IsNullOrWhiteSpace(r.Notes)||r.Notes.Length>8000)throw new InvalidDataException("Ungültiger Updatestand.");
        // On the RPM feed an available release needs a revision such as "3" or "12.abc": a leading
        // digit 1–9, up to three more digits, and an optional dot suffix. Every other combination
        // must leave it null.
        if(packageFeed==PackageFeed.Rpm&&r.Available)
        {
            if(!Regex.IsMatch(r.RpmRelease??"",@"\A[1-9][0-9]{0,3}(?:\.[a-z0-9]{1,32})?\z"))
                throw new InvalidDataException("Ungültige RPM-Paketrevision.");
        }
        else if(r.RpmRelease is not null)throw new InvalidDataException("Unerwartete RPM-Paketrevision.");
        // An unavailable release must carry no file name, no hash and a byte count of zero.
        if(r.Available)
        {
            // For example, version 1.2.3 on the public Deb feed expects
            // SelbenixDesk-1.2.3-linux-x64.deb.
            string expectedFile=packageFeed switch
            {
                PackageFeed.Deb => $"{product}-{r.Version}-{expectedPlatform}.deb",
                PackageFeed.Rpm => $"gordondesk-linux-{r.Version}-{r.RpmRelease}.x86_64.rpm",
                _ => $"{product}-{r.Version}-{expectedPlatform}.zip"
            };
            // Sizes run from 100 bytes to 536870912 (512 MiB). The hash must be uppercase hex
            // because DownloadFileAsync compares it ordinally with the uppercase output of
            // Convert.ToHexString.
            if(r.FileName!=expectedFile||r.ByteCount is < 100 or>536870912||
                !Regex.IsMatch(r.Sha256??"", "\\A[A-F0-9]{64}\\z"))
                throw new InvalidDataException("Ungültiges Updatepaket.");
        }else if(r.FileName!=null||r.ByteCount!=0||r.Sha256!=null)
            throw new InvalidDataException("Widersprüchlicher Updatestand.");
        // Linux feeds reject every installer offer and skip the Windows-only checks below.
        if(packageFeed!=PackageFeed.Windows)
        {
            if(r.Installer!=null||r.FullInstaller!=null||r.IncrementalInstallers!=null)
                throw new InvalidDataException("Ungültiges Linux-Installationsangebot.");
            return;
        }
        var installer=r.Installer;
        // An installer is allowed only for an available release, with the exact setup name and the
        // same size and hash limits.
        if(installer!=null&&(!r.Available||installer.FileName!=$"{product}-{r.Version}-win-x64-Setup.exe"||
            installer.ByteCount is < 100 or>536870912||!Regex.IsMatch(installer.Sha256??"","^[A-F0-9]{64}$")))
            throw new InvalidDataException("Ungültiges Installationspaket.");
        // An optional base version must be strictly lower than the release. For release 1.2.3,
        // base 1.2.0 passes and 1.2.3 fails. Version.Parse is safe here because r.Version was
        // checked above.
        string? baseVersion=r.Installer?.BaseVersion;
        if(baseVersion!=null)
        {
            if(!Regex.IsMatch(baseVersion,@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")||!Version.TryParse(baseVersion,out var parsedBase)||
                parsedBase>=Version.Parse(r.Version))
                throw new InvalidDataException("Ungültige Ausgangsversion des kompatiblen Installationsangebots.");
        }
        var full=r.FullInstaller;
        // A full installer must not name a base version.
        if(full!=null&&(!r.Available||full.BaseVersion!=null||full.FileName!=$"{product}-{r.Version}-Full-win-x64-Setup.exe"||
            full.ByteCount is < 100 or>536870912||!Regex.IsMatch(full.Sha256??"","^[A-F0-9]{64}$")))
                throw new InvalidDataException("Ungültiges vollständiges Installationsangebot.");
        var incrementals=r.IncrementalInstallers;
        if(incrementals!=null)
        {
            // Up to 20 offers are allowed, each with a distinct base version by ordinal
            // comparison. Each name embeds both versions, as in
            // "-1.2.3-from-1.2.0-win-x64-Setup.exe".
            if(!r.Available||incrementals.Count>20)throw new InvalidDataException("Ungültige inkrementelle Angebote.");
            var bases=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in incrementals)
            {
                if(!Regex.IsMatch(item.BaseVersion??"",@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")||
                    !Version.TryParse(item.BaseVersion,out var parsedBase)||parsedBase>=Version.Parse(r.Version)||
                    !bases.Add(item.BaseVersion!)||item.FileName!=$"{product}-{r.Version}-from-{item.BaseVersion}-win-x64-Setup.exe"||
                    item.ByteCount is < 100 or>536870912||!Regex.IsMatch(item.Sha256??"","^[A-F0-9]{64}$"))
                    throw new InvalidDataException("Ungültiges inkrementelles Installationspaket.");
            }
        }
    }
    public async Task DownloadAsync(UpdateRelease release,string path,CancellationToken ct)
    {
        // Only the Windows feed may download the zip, and SoftwareService.IsNewer must accept the
        // verified release.
        if(packageFeed!=PackageFeed.Windows||verified==null||verified!=release||!SoftwareService.IsNewer(release))throw new InvalidOperationException("Update zuerst erneut prüfen.");
        await DownloadFileAsync(release.FileName!,release.ByteCount,release.Sha256!,path,".zip",ct);
    }
    public Task DownloadLinuxPackageAsync(UpdateRelease release,string path,CancellationToken ct)
    {
        // Linux downloads require only that the verified release is available, without the IsNewer
        // check.
        if(packageFeed==PackageFeed.Windows||verified==null||verified!=release||!release.Available)
            throw new InvalidOperationException("Linux-Update zuerst erneut prüfen.");
        return DownloadFileAsync(release.FileName!,release.ByteCount,release.Sha256!,path,
            packageFeed==PackageFeed.Rpm ? ".rpm" : ".deb",ct);
    }
    public async Task DownloadInstallerAsync(UpdateRelease release,string path,CancellationToken ct)
    {
        if(verified==null||verified!=release||!SoftwareService.IsNewer(release)||release.Installer is not {} installer)
            throw new InvalidOperationException("Installierbares Update zuerst erneut prüfen.");
        // An installer without a base version is accepted. One with a base version is accepted
        // only when that base is "0.5.8".
        if(installer.BaseVersion!=null&&installer.BaseVersion!="0.5.8")
            throw new InvalidOperationException("Kleines Update passt nicht zur Ausgangsversion.");
        await DownloadFileAsync(installer.FileName,installer.ByteCount,installer.Sha256,path,".exe",ct);
    }
    public async Task DownloadIncrementalAsync(UpdateRelease release,UpdateInstaller installer,string path,CancellationToken ct)
    {
        // The installer must be one of the verified release's own incremental offers and must have
        // base version "0.5.8".
        if(verified==null||verified!=release||!SoftwareService.IsNewer(release)||installer.BaseVersion!="0.5.8"||
            release.IncrementalInstallers is not {} offers||!offers.Contains(installer))
            throw new InvalidOperationException("Passendes inkrementelles Update zuerst erneut prüfen.");
        await DownloadFileAsync(installer.FileName,installer.ByteCount,installer.Sha256,path,".exe",ct);
    }
    public async Task DownloadFullInstallerAsync(UpdateRelease release,string path,CancellationToken ct)
    {
        if(verified==null||verified!=release||!SoftwareService.IsNewer(release)||release.FullInstaller is not {} installer)
            throw new InvalidOperationException("Vollständiges Setup zuerst erneut prüfen.");
        await DownloadFileAsync(installer.FileName,installer.ByteCount,installer.Sha256,path,".exe",ct);
    }
    private async Task DownloadFileAsync(string fileName,long byteCount,string sha256,string path,string extension,CancellationToken ct)
    {
        path=Path.GetFullPath(path);
        // Rejects paths that start with two backslashes, a wrong extension (compared
        // case-insensitively) and any existing file, so nothing local is overwritten.
        if(path.StartsWith(@"\\",StringComparison.Ordinal)||!Path.GetExtension(path).Equals(extension,StringComparison.OrdinalIgnoreCase)||File.Exists(path))throw new IOException("Neuen lokalen Paketdateinamen wählen; vorhandene Dateien bleiben erhalten.");
        // Staging in the target's directory under a random name keeps the final move within one
        // directory.
        string staged=Path.Combine(Path.GetDirectoryName(path)!,".renmevik-update-"+
            Guid.NewGuid().ToString("N")+".partial");
        // The finally block removes the staged file after any failure. After a successful move the
        // file is already gone.
        try
        {
            // Public downloads resolve directly under the root. Legacy downloads go under
            // "downloads/".
            using var request=await CreateRequestAsync((publicDirectory ? "" : "downloads/")+fileName,ct);
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
            EnsureResponse(response);
            // A declared Content-Length is checked up front. Without one, the loop below enforces
            // the size.
            if(response.Content.Headers.ContentLength is {} length&&length!=byteCount)throw new InvalidDataException("Paketgröße stimmt nicht.");
            await using var source=await response.Content.ReadAsStreamAsync(ct);
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long count=0;
            await using(var target=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var buffer=new byte[65536];int read;
                while((read=await source.ReadAsync(buffer,ct))!=0)
                {
                    count+=read;
                    // Aborts as soon as the stream exceeds the promised size, before writing the
                    // extra bytes.
                    if(count>byteCount)throw new InvalidDataException("Updatepaket ist zu groß.");
                    hash.AppendData(buffer,0,read);
                    await target.WriteAsync(buffer.AsMemory(0,read),ct);
                }
                // Both the exact byte count and the SHA-256 hash must match before the file is
                // kept.
                if(count!=byteCount||Convert.ToHexString(hash.GetHashAndReset())!=sha256)
                    throw new InvalidDataException("Updatepaket hat die Integritätsprüfung nicht bestanden.");
                await target.FlushAsync(ct);
                // Flush(true) asks the OS to write the data to disk before the move publishes the
                // file.
                target.Flush(true);
            }
            // A cancellation after hashing still prevents the file from appearing at the target
            // path.
            ct.ThrowIfCancellationRequested();
            // overwrite false makes the move fail if a file appeared at the path since the check
            // above.
            File.Move(staged,path,false);
        }
        finally{if(File.Exists(staged))File.Delete(staged);}
    }
    private async Task<HttpRequestMessage> CreateRequestAsync(string relative,CancellationToken ct)
    {
        // Credentials are read per request and only in legacy mode with an access store. A null
        // result sends no header.
        UpdateCredentials? credentials=publicDirectory || access is null ? null
            : await access.ReadAsync(ct);
        var request=new HttpRequestMessage(HttpMethod.Get,new Uri(root,relative));
        if(credentials is not null)
        {
            // Basic authentication encodes "user:password" as UTF-8 Base64. The byte buffer is
            // zeroed afterwards, but the header string keeps the encoded value.
            byte[] credentialBytes=Encoding.UTF8.GetBytes(credentials.UserName+":"+credentials.Password);
            try{request.Headers.Authorization=new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(credentialBytes));}
            finally{CryptographicOperations.ZeroMemory(credentialBytes);}
        }
        return request;
    }
    private void EnsureResponse(HttpResponseMessage response)
    {
        var status=response.StatusCode;
        // 401 and 403 get a mode-specific message. Because auto-redirect is off, 3xx answers reach
        // the check below and fail like every other status except 200.
        if(status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new HttpRequestException(publicDirectory
                ? "Das öffentliche Updateangebot ist zurzeit nicht zugänglich. Es wird keine Anmeldung verwendet. Die lokale Buchhaltung bleibt nutzbar."
                : "Der bisherige Updatezugang wurde abgewiesen. Die Website im Browser öffnen. Die lokale Buchhaltung bleibt nutzbar.",
                null,response.StatusCode);
        if(response.StatusCode!=HttpStatusCode.OK)
            throw new HttpRequestException("Updateserver nicht verfügbar. Die lokale Buchhaltung bleibt nutzbar.",null,response.StatusCode);
    }
    private static async Task<byte[]> ReadBounded(HttpResponseMessage response,int limit,CancellationToken ct)
    {
        // A missing Content-Length compares as false here, so only the streaming check applies.
        if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Updateinformationen sind zu groß.");
        await using var source=await response.Content.ReadAsStreamAsync(ct);
        using var target=new MemoryStream();var buffer=new byte[4096];int read;
        // The read fails as soon as the stored bytes plus the new chunk would pass the limit. With
        // a limit of 65536, 65000 stored and a chunk of 4096 fails.
        while((read=await source.ReadAsync(buffer,ct))!=0)
        {if(target.Length+read>limit)throw new InvalidDataException("Updateinformationen sind zu groß.");
        target.Write(buffer,0,read);}return target.ToArray();
    }
    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was built with, including one passed
    /// in.
    /// </summary>
    public void Dispose()=>client.Dispose();
    private enum PackageFeed { Windows, Deb, Rpm }
}
