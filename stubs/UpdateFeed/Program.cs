// Starts the update feed stand-in (see UpdateFeedServer.cs):
//   dotnet run --project stubs/UpdateFeed -- PACKAGE.deb [CERTIFICATE.pem] [URL]
// The certificate is written to updates.example.pem and the feed listens on https://127.0.0.1:443
// unless other values are given.
using UpdateFeed;

if (args.Length == 0)
{
    Console.Error.WriteLine("Aufruf: UpdateFeed PAKET.deb [ZERTIFIKAT.pem] [URL]");
    return 2;
}
var key = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-private-key.pem"));
var certificate = args.Length > 1 ? args[1] : "updates.example.pem";
await UpdateFeedServer.Create(args[0], key, certificate, args.Length > 2 ? args[2] : "https://127.0.0.1:443").RunAsync();
return 0;
