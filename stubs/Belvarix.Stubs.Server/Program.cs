// Stands in for the product's servers (sync bridge, error reports, updates) on this machine; see
// StubServer. Usage:
//   dotnet run --project stubs/Belvarix.Stubs.Server -- --urls https://127.0.0.1:5443 --data DIR
//       [--publish FOLDER --version X]
// then start the program with BELVARIX_SERVER=https://127.0.0.1:5443/ and SSL_CERT_FILE=DIR/cert.pem.
using Belvarix.Stubs.Server;

string url = "https://127.0.0.1:5443";
string data = Path.Combine(Directory.GetCurrentDirectory(), "stub-data");
string? publish = null;
string? version = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--urls": url = args[i + 1]; break;
        case "--data": data = args[i + 1]; break;
        case "--publish": publish = args[i + 1]; break;
        case "--version": version = args[i + 1]; break;
        default: Console.Error.WriteLine($"Unknown argument {args[i]}"); return 2;
    }
}
if ((publish is null) != (version is null))
{
    Console.Error.WriteLine("--publish and --version go together");
    return 2;
}

await using var server = await StubServer.Start(url, data);
if (publish is not null)
    server.Publish(publish, version!);
Console.WriteLine($"Listening on {server.Address}");
Console.WriteLine($"Certificate: {server.CertificateFile}");
if (publish is not null)
    Console.WriteLine($"Published desktop build {version} from {Path.GetFullPath(publish)}");

// Ctrl+C or SIGTERM stops it.
await server.WaitForShutdownAsync();
return 0;
