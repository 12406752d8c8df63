/*
 * STAND-IN hosts started together: vMix (TCP and HTTP API), CharacterWorks (HTTP JSON), the UDP
 * key/value receiver and the licence server, each on its own port of one bind address (loopback
 * by default; port 0 picks a free one). Everything they receive is raised through Received
 * (channel, text); Program prints it, tests read it in-process.
 */
using System.Net;

namespace HostStandIns;

public sealed class HostStandInOptions
{
    public IPAddress Bind { get; set; } = IPAddress.Loopback;
    public int VmixTcpPort { get; set; } = 8099;
    public int VmixHttpPort { get; set; } = 8088;
    public int CharacterWorksPort { get; set; } = 5201;
    public int UdpPort { get; set; } = 5105;
    public int LicensePort { get; set; } = 5300;
    /// <summary>Fichero de entradas de vMix; por defecto vmix-titles.json junto al programa.</summary>
    public string DataFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "vmix-titles.json");
}

public sealed class HostStandInSet : IDisposable
{
    public VmixStandIn Vmix { get; }
    public CharacterWorksStandIn CharacterWorks { get; }
    public UdpKeyValueStandIn Udp { get; }
    public LicenseServerStandIn License { get; }

    /// <summary>(canal, contenido) de cada comando, cuerpo JSON o datagrama recibido.</summary>
    public event Action<string, string>? Received;

    public HostStandInSet(HostStandInOptions o)
    {
        Action<string, string> log = (channel, text) => Received?.Invoke(channel, text);
        try
        {
            Vmix = new VmixStandIn(o.DataFile, o.Bind, o.VmixTcpPort, o.VmixHttpPort, log);
            CharacterWorks = new CharacterWorksStandIn(o.Bind, o.CharacterWorksPort, log);
            Udp = new UdpKeyValueStandIn(o.Bind, o.UdpPort, log);
            License = new LicenseServerStandIn(o.Bind, o.LicensePort, log);
        }
        catch
        {
            Dispose(); // a port in use: free the ones already taken
            throw;
        }
    }

    public void Dispose()
    {
        Vmix?.Dispose();
        CharacterWorks?.Dispose();
        Udp?.Dispose();
        License?.Dispose();
    }
}
