namespace PvsRamHealthCheck.Core.Farm;

using System;
using System.Collections.Generic;

/// <summary>
/// One stream server on a PVS farm.
/// </summary>
public sealed class FarmServer
{
    public string Name;
    public string Fqdn;
    public string Site;
    /// <summary>
    /// Example: ports 100 to 119 give 20 ports and 17 streaming after the 3 reserved. At 8 threads
    /// per port that is 136 connections.
    /// </summary>
    public int FirstPort;
    public int LastPort;
    public int ThreadsPerPort;
    public int? DeviceCount;
    public string StatusRaw;

    /// <summary>Ports of the range that do not stream.</summary>
    public const int ReservedPorts = 3;

    /// <summary>
    /// Any non-zero number is Up and 0 is Down. After that come fixed word lists. Anything else,
    /// including blank, is Unknown.
    /// </summary>
    public ServerState State
    {
        get
        {
            string status = (StatusRaw ?? "").Trim();
            if (status.Length == 0) return ServerState.Unknown;

            // Numbers are tried first, so "1" and "0" never reach the word lists.
            if (int.TryParse(status, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int numeric))
                return numeric != 0 ? ServerState.Up : ServerState.Down;
            if (status.Equals("down", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("stopped", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("inactive", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("false", StringComparison.OrdinalIgnoreCase))
                return ServerState.Down;
            if (status.Equals("up", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("active", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("running", StringComparison.OrdinalIgnoreCase) ||
                status.Equals("true", StringComparison.OrdinalIgnoreCase))
                return ServerState.Up;
            return ServerState.Unknown;
        }
    }

    /// <summary>Every port the range covers, including the reserved ones.</summary>
    public int PortCount => Math.Max(0, LastPort - FirstPort + 1);

    /// <summary>The ports left for streaming.</summary>
    public int StreamingPorts => Math.Max(0, PortCount - ReservedPorts);

    /// <summary>Connections the range offers: each streaming port serves ThreadsPerPort threads.</summary>
    public int Connections => StreamingPorts * Math.Max(0, ThreadsPerPort);

    /// <summary>What to connect to: the FQDN when there is one, otherwise the name.</summary>
    public string BestName => !string.IsNullOrWhiteSpace(Fqdn) ? Fqdn : Name;

    /// <summary>Devices per port.</summary>
    public Dictionary<int, int> PortLoad = new Dictionary<int, int>();

    /// <summary>
    /// FarmInfo counts these per vDisk to decide which images this server streams.
    /// </summary>
    public List<FarmDevice> Devices = new List<FarmDevice>();
}

/// <summary>One device bound to a port.</summary>
public sealed class FarmDevice
{
    public string Name;
    public int Port;
    public int Retries;
    /// <summary>The vDisk the device boots, or null where none is known.</summary>
    public string Disk;
}

/// <summary>A vDisk as the farm knows it.</summary>
public sealed class FarmDisk
{
    public string Name;
    public int? WriteCacheType;
    public int? ActiveDevices;
    public int? WriteCacheSizeMb;
}

/// <summary>A store the farm names, with its paths per server.</summary>
public sealed class FarmStore
{
    public string Name;
    public string DefaultPath;
    public int? VDiskCount;
    public List<FarmDisk> Disks = new List<FarmDisk>();
    /// <summary>Per-server overrides of the default path.</summary>
    public Dictionary<string, string> ServerPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty set means the store applies to every server, as FarmInfo.StoresFor reads it.
    /// </summary>
    public HashSet<string> Servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public string PathFor(string serverName)
    {
        // A blank override falls back to DefaultPath just as a missing one does.
        return ServerPaths.TryGetValue(serverName, out string path) && !string.IsNullOrWhiteSpace(path)
            ? path
            : DefaultPath;
    }
}
