/*
 * STAND-IN for a UDP key/value receiver (port 5105), the target of the output dispatcher's
 * "key=value" datagrams. It reports each datagram it receives, with its sender, through the log
 * delegate.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HostStandIns;

public sealed class UdpKeyValueStandIn : IDisposable
{
    private readonly UdpClient _udp;

    public int Port { get; }

    public UdpKeyValueStandIn(IPAddress bind, int port, Action<string, string> log)
    {
        _udp = new UdpClient(new IPEndPoint(bind, port));
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; } // e.g. ICMP port unreachable on Windows
                log("UDP", $"desde {r.RemoteEndPoint}:\n{Encoding.UTF8.GetString(r.Buffer)}");
            }
        });
    }

    public void Dispose() => _udp.Dispose();
}
