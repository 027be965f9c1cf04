using System;
using System.Net;

namespace BraroLin
{
    /// <summary>
    /// One latency target from the page: Port 0 means none was given, so only ICMP can answer.
    /// </summary>
    internal sealed class ProbeTarget
    {
        public string Name = "", Host = "";
        public int Port;
    }

    /// <summary>One profile of the tray's profile submenu.</summary>
    internal sealed class TrayProfileEntry
    {
        public string Id = "", Name = "";
        public bool Active;
    }

    /// <summary>
    /// What the tray panel shows. Ping and DaysLeft are -1 when unknown; ConnectedSince is null
    /// while not connected.
    /// </summary>
    internal sealed class TrayPanelData
    {
        public string State = "", Visual = "", Mode = "", ServerName = "", ServerCode = "";
        public string Speed = "", Traffic = "", TimeLeft = "";
        public int Ping = -1, DaysLeft = -1;
        public DateTime? ConnectedSince;
        public bool KillSwitch;
    }

    /// <summary>
    /// One way into the relay: Connect is the address dialled (an edge IP or the host itself),
    /// Sni the TLS server name, Host and Path the relay's HTTP host and path.
    /// </summary>
    internal sealed class CdnEndpoint
    {
        public string Connect = "", Sni = "", Host = "", Path = "";
    }

    /// <summary>The physical uplink: its interface index, local address and gateway.</summary>
    internal sealed class PhysicalPick
    {
        public int IfIndex = -1;
        public IPAddress Local, Gateway;
    }

    /// <summary>The physical IPv4 gateway that bypass routes are pointed at.</summary>
    internal sealed class PhysicalIpv4Path
    {
        public string Gateway = "", AdapterName = "";
        public int IfIndex;
    }
}
