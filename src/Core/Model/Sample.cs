/*
 * One sampling point on a server. It holds memory counters, PVS stream figures, outbound network
 * rates (total and per adapter), and per-store read rates keyed case-insensitively by store name.
 * MissRate puts the store reads in relation to the PVS reads of the same sample. PvsSample derives
 * busy threads from its read rate and read time.
 */
using System;
using System.Collections.Generic;

namespace PvsRamHealthCheck.Core.Model
{
    public sealed class Sample
    {
        public DateTimeOffset Timestamp { get; set; }
        public double IntervalSeconds { get; set; }

        public ulong AvailableBytes { get; set; }
        public ulong CacheBytes { get; set; }
        public ulong StandbyCacheNormalPriorityBytes { get; set; }
        public ulong StandbyCacheReserveBytes { get; set; }
        public ulong StandbyCacheCoreBytes { get; set; }
        public ulong ModifiedPageListBytes { get; set; }
        public double PagesInputPerSec { get; set; }
        public ulong? StandbyCacheLifetimeSeconds { get; set; }

        public PvsSample Pvs { get; set; }

        /// <summary>
        /// NIC bytes sent per second, summed over all adapters. <c>null</c> = read failed.
        /// </summary>
        public double? NetworkSentBytesPerSec { get; set; }
        /// <summary>Bytes sent per second, per adapter.</summary>
        public Dictionary<string, double> NetworkSentByAdapter { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public double? MissRate
        {
            get
            {
                // Null when there is no PVS sample or no PVS reads, so the ratio never divides by
                // zero.
                if (Pvs == null || Pvs.ReadsPerSec <= 0) return null;
                var sum = 0.0; bool any = false;
                // Only stores that reported a read rate are summed. For example, 30 + 20 store
                // reads/s against 200 PVS reads/s gives 0.25. A sum above the PVS rate is clamped
                // to 1.
                foreach (var sr in Stores.Values)
                    if (sr.ReadsPerSec != null) { sum += sr.ReadsPerSec.Value; any = true; }
                if (!any) return null;
                var miss = sum / Pvs.ReadsPerSec;
                return miss < 0 ? 0 : miss > 1 ? 1 : miss;
            }
        }

        public Dictionary<string, StoreSample> Stores { get; } = new Dictionary<string, StoreSample>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class PvsSample
    {
        public double ReadsPerSec { get; set; }
        public double? SecPerRead { get; set; }

        /// <summary>Little's law: reads/s × seconds/read = mean busy threads.</summary>
        public double? BusyThreads => SecPerRead == null ? (double?)null : ReadsPerSec * SecPerRead.Value;

        /// <summary>
        /// Null when the value was not read, as opposed to zero devices.
        /// </summary>
        public ulong? DevicesActive { get; set; }
        public ulong? DeviceTimeouts { get; set; }
    }

    public sealed class StoreSample
    {
        public double ReadBytesPerSec { get; set; }
        public double? ReadsPerSec { get; set; }
        public double? AvgSecPerRead { get; set; }
        public bool InstanceAbsent { get; set; }
    }
}
