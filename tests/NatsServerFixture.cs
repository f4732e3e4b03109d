/*
 * Starts a private nats-server on a free loopback port for the test class and kills it at the end.
 * Url is set before the process starts, and InitializeAsync returns only once the port accepts a
 * TCP connection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Elladex.Tenancy.Tests;

/// <summary>
/// Запускает собственный nats-server на свободном порту 127.0.0.1 и останавливает его в конце.
/// </summary>
public sealed class NatsServerFixture : IAsyncLifetime
{
    private Process? _process;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS pick a free port. The port is read and the listener stopped so that
        // nats-server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"nats://127.0.0.1:{port}";
        _process = Process.Start("nats-server", $"-a 127.0.0.1 -p {port}");
        // Polls every 100 ms. After 100 caught failures the filter stops matching, so the next
        // SocketException escapes and fails the fixture after about ten seconds of waiting.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public Task DisposeAsync()
    {
        // The null-conditional calls make disposal do nothing when no process was started.
        _process?.Kill();
        _process?.WaitForExit();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}
