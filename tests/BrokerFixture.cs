/*
 * Starts the broker as a child dotnet process on a free loopback port and exposes its hub URL. The
 * constructor blocks until the port accepts TCP connections, and disposing kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WebAppTester.Tests;

/// <summary>
/// Runs the broker stand-in once on a free loopback port for the tests that share it.
/// </summary>
public sealed class BrokerFixture : IDisposable
{
    private readonly Process _process;

    public BrokerFixture()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped so the broker can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}/broker";

        // The broker is built in the same configuration as the tests: tests/bin/<config>/net10.0.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Climbs four levels from the test output folder and reuses its configuration and
        // framework folder names.
        var dll = Path.Combine(bin.FullName, "../../../../stubs/Broker/bin", bin.Parent!.Name, bin.Name, "Broker.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", "--Logging:LogLevel:Default=Warning" },
            UseShellExecute = false
        })!;

        // Retries every 100 ms. Once the deadline passes or the process exits, the filter stops
        // catching the SocketException and the constructor throws.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url { get; }

    public void Dispose()
    {
        // Kills the whole tree because the broker runs under the dotnet host.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
