using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TorroZo.Data.Repositories.Tests;

/// <summary>
/// The database the tests run against: TORROZO_MONGO_URL when set, else the MongoDB stand-in in
/// stubs/mongod, started once on a free loopback port. Each test class gets a fresh database.
/// </summary>
public static class TestDatabase
{
    private static readonly Lazy<string> Url = new(StartServer);

    /// <summary>An OeCore on a database of its own.</summary>
    public static OeCore NewCore() => new(Url.Value, "test_" + Guid.NewGuid().ToString("N")[..12]);

    private static string StartServer()
    {
        var configured = Environment.GetEnvironmentVariable("TORROZO_MONGO_URL");
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        var port = FreePort();
        var script = Path.Combine(RepositoryRoot(), "stubs", "mongod", "server.mjs");
        var server = Process.Start(new ProcessStartInfo("node", $"\"{script}\"")
        {
            Environment = { ["MONGOD_PORT"] = port.ToString() }
        })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill(true);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !server.HasExited)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return $"mongodb://127.0.0.1:{port}/?directConnection=true";
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("The MongoDB stand-in in stubs/mongod did not start; run npm ci there first.");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string RepositoryRoot([CallerFilePath] string sourceFile = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(sourceFile)!);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "mongod")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/mongod not found above the test folder.");
    }
}
