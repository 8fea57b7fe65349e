using System;

namespace PvsRamHealthCheck.Core.Model
{
    /// <summary>
    /// How a server's physical memory was shared over the window, reconstructed from the window means of
    /// total memory, available bytes, standby cache (normal + reserve) and cache bytes.
    /// </summary>
    public struct MemorySplit
    {
        public ulong Total;
        public ulong OsAndProcesses;
        public ulong CacheResident;
        public ulong CacheStandby;
        public ulong Free;
        /// <summary>Cache Bytes was present, so the resident cache could be separated from the rest of used memory.</summary>
        public bool ResidentCacheKnown;

        public ulong CacheTotal => CacheResident + CacheStandby;
        public double Share(ulong part) => Total == 0 ? 0 : (double)part / Total;
    }

    public static class MemorySplitExtensions
    {
        /// <summary>Null when the window lacks total memory, available bytes or the normal-priority standby bytes.</summary>
        public static MemorySplit? MemorySplitOf(this ServerResult r)
        {
            if (r == null || r.TotalPhysicalMemory == 0 || r.MeanAvailableBytes == null
                || r.MeanStandbyNormalBytes == null) return null;
            var total = r.TotalPhysicalMemory;
            // Clipped to total so that used cannot underflow.
            var available = Math.Min((ulong)r.MeanAvailableBytes, total);
            ulong standby = (ulong)r.MeanStandbyNormalBytes + (r.MeanStandbyReserveBytes ?? 0);
            // Clipped so that Free = available − standby cannot underflow.
            if (standby > available) standby = available;   // counter skew
            var used = total - available;
            ulong resident = 0;
            bool hasResident = r.MeanCacheBytes != null;
            if (hasResident)
            {
                // Clipped to used so that OsAndProcesses cannot underflow. The five parts always
                // add up to Total.
                resident = Math.Min((ulong)r.MeanCacheBytes, used);
            }
            // With 32 GiB total, 12 available, 10 standby and 2 cache: OsAndProcesses 18, resident
            // 2, standby 10, free 2.
            return new MemorySplit { Total = total, OsAndProcesses = used - resident, CacheResident = resident,
                CacheStandby = standby, Free = available - standby, ResidentCacheKnown = hasResident };
        }
    }
}
