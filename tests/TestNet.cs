/*
 * Loopback helpers for tests. They find ports the OS reports as free, send single UDP datagrams to
 * local ports, and poll a condition until a deadline.
 */
using System.Net;
using System.Net.Sockets;

namespace DalraVia.Tests;

/// <summary>
/// Loopback helpers: free ports, datagrams to this machine, waiting on a condition.
/// </summary>
internal static class TestNet
{
    public static int FreeTcpPort()
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped at once, so
        // the port is only known to be free at that moment.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    public static void SendUdp(int port, byte[] datagram)
    {
        // The sender is unbound, so the OS picks its source port.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs = 5000)
    {
        // The condition is polled every 20 ms. It is checked one last time after the deadline, so
        // a condition that turns true at the edge still passes.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }
}
