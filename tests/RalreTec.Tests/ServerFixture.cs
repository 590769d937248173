/*
 * Starts a local HTTP server for the licensing tests on a free loopback port. It also makes a
 * fresh licence root whose config.json sends both the API and texture base URLs to that server.
 * Through the "Server" collection, xUnit creates one fixture, shares it across that collection's
 * tests, and stops the server when they finish.
 */
using System.Net;
using System.Net.Sockets;
using RalreTec.Licensing;
using Xunit;

/// <summary>The stand-in server on a free port, and a licence root whose config.json points at it.</summary>
public sealed class ServerFixture : IDisposable
{
    readonly HttpListener server;

    public ServerFixture()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped right away so
        // the server can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        server = StandIn.Start(port);
        // Each fixture gets its own GUID-named licence root under the temp folder, so config
        // written here does not mix with other runs.
        Paths.Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.Root);
        // Paths.ConfigFile is read only after Paths.Root is set above, so config.json lands inside
        // the new root.
        File.WriteAllText(Paths.ConfigFile, "{\"apiBase\":\"http://localhost:" + port + "\",\"texBase\":\"http://localhost:" + port + "\"}");
    }

    public void Dispose() => server.Stop();
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture> { }
