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
    private static readonly Lazy<string> Url = new(() =>
        Environment.GetEnvironmentVariable("TORROZO_MONGO_URL") is { Length: > 0 } configured
            ? configured
            : $"mongodb://127.0.0.1:{StandIn.Start("mongod", "MONGOD_PORT")}/?directConnection=true");

    /// <summary>An OeCore on a database of its own.</summary>
    public static OeCore NewCore() => new(Url.Value, "test_" + Guid.NewGuid().ToString("N")[..12]);
}

/// <summary>Starts a stand-in server of stubs/ on a free loopback port for the life of the test run.</summary>
public static class StandIn
{
    public static int Start(string name, string portVariable)
    {
        var port = FreePort();
        var script = Path.Combine(RepositoryRoot(), "stubs", name, "server.mjs");
        // The output is read and dropped, so the server never holds the test run's output open.
        var server = Process.Start(new ProcessStartInfo("node", $"\"{script}\"")
        {
            Environment = { [portVariable] = port.ToString() },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill(true);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !server.HasExited)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException($"The stand-in in stubs/{name} did not start; run npm ci there first.");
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
        while (dir != null && !global::System.IO.Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above the test folder.");
    }
}
