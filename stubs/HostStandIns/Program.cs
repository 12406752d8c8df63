/*
 * STAND-IN program for the hosts ScoreboardOcr talks to and that are not on this machine: vMix's
 * TCP API (8099) and HTTP API (8088), CharacterWorks' HTTP JSON endpoint (5201), a UDP key/value
 * receiver (5105) and the licence activation server (5300, refuses every order key). It starts
 * them on loopback, prints every command, JSON body and datagram it receives, and runs until
 * Ctrl+C.
 *   dotnet run --project stubs/HostStandIns -- [--bind 127.0.0.1] [--vmix-tcp 8099]
 *       [--vmix-http 8088] [--cw-http 5201] [--udp 5105] [--license-http 5300] [--data fichero.json]
 */
using System.Net;
using HostStandIns;

var o = new HostStandInOptions();
for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : string.Empty;
    switch (args[i])
    {
        case "--bind": o.Bind = IPAddress.Parse(value); i++; break;
        case "--vmix-tcp": o.VmixTcpPort = int.Parse(value); i++; break;
        case "--vmix-http": o.VmixHttpPort = int.Parse(value); i++; break;
        case "--cw-http": o.CharacterWorksPort = int.Parse(value); i++; break;
        case "--udp": o.UdpPort = int.Parse(value); i++; break;
        case "--license-http": o.LicensePort = int.Parse(value); i++; break;
        case "--data": o.DataFile = value; i++; break;
        default:
            Console.WriteLine("Uso: HostStandIns [--bind IP] [--vmix-tcp PUERTO] [--vmix-http PUERTO] [--cw-http PUERTO]");
            Console.WriteLine("                  [--udp PUERTO] [--license-http PUERTO] [--data vmix-titles.json]");
            Console.WriteLine("Puerto 0 = uno libre. Por defecto: 127.0.0.1, 8099, 8088, 5201, 5105, 5300.");
            return args[i] is "--help" or "-h" ? 0 : 2;
    }
}

var printLock = new object();
using var hosts = new HostStandInSet(o);
hosts.Received += (channel, text) =>
{
    lock (printLock) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{channel}] {text}");
};

Console.WriteLine("STAND-IN de hosts (no son los programas reales):");
Console.WriteLine($"  vMix TCP API        {o.Bind}:{hosts.Vmix.TcpPort}");
Console.WriteLine($"  vMix HTTP API       http://{o.Bind}:{hosts.Vmix.HttpPort}/api");
Console.WriteLine($"  CharacterWorks JSON http://{o.Bind}:{hosts.CharacterWorks.Port}/");
Console.WriteLine($"  UDP key/value       {o.Bind}:{hosts.Udp.Port}");
Console.WriteLine($"  Licencias (rechaza) http://{o.Bind}:{hosts.License.Port}/activate");
Console.WriteLine($"  Datos vMix          {o.DataFile}");
Console.WriteLine("Ctrl+C para salir.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
