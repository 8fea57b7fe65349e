/*
 * Compares each streaming server's device load against its streaming connections, both per server
 * and per port. SlotUsage.Of builds one entry for each server that is not down, copying its
 * connection and thread settings. It adds a PortSlot for each entry in the server's port load map.
 * Ratios above ReferenceDevicesPerSlot fall outside the reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PvsRamHealthCheck.Core.Farm
{
    public sealed class PortSlot
    {
        public int Port;
        public int Threads;
        public int Devices;

        /// <summary>
        /// Devices per thread on one port; zero threads give 0 instead of dividing by zero.
        /// </summary>
        public double Ratio { get { return Threads <= 0 ? 0 : (double)Devices / Threads; } }
        public bool WithinReference { get { return Ratio <= SlotUsage.ReferenceDevicesPerSlot; } }
    }

    public sealed class SlotUsage
    {
        public const double ReferenceDevicesPerSlot = 1.7361111111111112;

        public string Server;
        public int Slots;
        public int Devices;
        public int ThreadsPerPort;
        public int StreamingPorts;
        public int Cpus;
        public List<PortSlot> Ports = new List<PortSlot>();

        public double Ratio { get { return Slots <= 0 ? 0 : (double)Devices / Slots; } }
        public bool WithinReference { get { return Ratio <= ReferenceDevicesPerSlot; } }
        /// <summary>
        /// A value above 1 means the server carries more devices per slot than the reference.
        /// </summary>
        public double OverReference { get { return Ratio / ReferenceDevicesPerSlot; } }
        public double PeakRatio { get { return Ports.Count == 0 ? 0 : Ports.Max(p => p.Ratio); } }

        /// <summary>
        /// Streaming ports times CPU count, or 0 when the CPU count is unknown.
        /// </summary>
        public int SlotsAtCpuThreads { get { return Cpus <= 0 ? 0 : StreamingPorts * Cpus; } }

        /// <summary>
        /// A server with an empty device list falls back to its DeviceCount, then to 0. Ports are
        /// listed busiest first, with ties ordered by port number.
        /// </summary>
        public static SlotUsage Of(FarmServer s, int cpus = 0)
        {
            if (s == null) return null;
            var u = new SlotUsage
            {
                Server = s.Name,
                ThreadsPerPort = s.ThreadsPerPort,
                StreamingPorts = s.StreamingPorts,
                Slots = s.Connections,
                Cpus = cpus,
                Devices = s.Devices.Count > 0 ? s.Devices.Count : (s.DeviceCount ?? 0),
            };
            foreach (var kv in s.PortLoad.OrderByDescending(x => x.Value).ThenBy(x => x.Key))
                u.Ports.Add(new PortSlot { Port = kv.Key, Threads = s.ThreadsPerPort, Devices = kv.Value });
            return u;
        }

        public static List<SlotUsage> Of(FarmInfo farm, IReadOnlyDictionary<string, int> cpusByServer = null)
        {
            var list = new List<SlotUsage>();
            if (farm == null) return list;
            foreach (var s in farm.Servers)
            {
                if (s.State == ServerState.Down) continue;
                int cpus = 0;
                // The CPU count is looked up by full name first, then by the part before the first
                // dot, so "host.site" also matches "host". A miss on both leaves 0, because
                // TryGetValue resets the out value.
                if (cpusByServer != null
                    && !cpusByServer.TryGetValue(s.Name ?? "", out cpus))
                    cpusByServer.TryGetValue((s.Name ?? "").Split('.')[0], out cpus);
                list.Add(Of(s, cpus));
            }
            return list;
        }
    }
}
