using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment
{
    /// <summary>
    /// A server of the same run that a configuration suggestion can be measured against: its
    /// coverage is green, its verdict is not provisional, it has more memory and at least as
    /// many devices as the server in question.
    /// </summary>
    public static class FarmReference
    {
        public sealed class Reference
        {
            public string Server;
            public ulong Ram;
            public int Devices;
            public double MbPerSec;
        }

        /// <summary>
        /// The reference for a server as it appeared in the run: at least the same device count,
        /// more memory, and a green, final coverage verdict. Among those the one with the
        /// smallest memory is chosen. Servers are matched to the farm data by name.
        /// </summary>
        public static Reference Find(ServerResult needy, MeasurementRun run, FarmInfo farm)
        {
            // A zero memory size would make every other server count as having "more memory", so
            // it yields no reference.
            if (needy == null || run == null || needy.TotalPhysicalMemory == 0) return null;
            int mine = DeviceCount(needy.ComputerName, farm);
            // A server the farm data does not know, or one with no devices, gives no basis for
            // comparison.
            if (mine <= 0) return null;
            Reference best = null;
            foreach (var other in run.Results)
            {
                // Only other servers with a successful, final measurement can serve as a
                // reference.
                if (other == needy || other.Status != ResultStatus.Completed || other.Provisional) continue;
                if (other.CoverageVerdict != Verdict.Green || other.TotalPhysicalMemory <= needy.TotalPhysicalMemory) continue;
                int theirs = DeviceCount(other.ComputerName, farm);
                if (theirs < mine) continue;
                double rate = WorstStoreMbPerSec(other);
                // The strict less-than keeps the first server in run order when two references
                // have the same memory.
                if (best == null || other.TotalPhysicalMemory < best.Ram)
                    best = new Reference { Server = other.ComputerName, Ram = other.TotalPhysicalMemory,
                        Devices = theirs, MbPerSec = rate };
            }
            return best; // the SMALLEST memory that cannot be made tidier
        }

        /// <summary>
        /// A surplus here is only what the single-run rule reports as TooMuch.
        /// </summary>
        public static bool HasSurplus(ServerResult r) => RamVerdictRule.Evaluate(r) == RamVerdict.TooMuch;

        private static int DeviceCount(string computerName, FarmInfo farm)
        {
            if (farm == null || string.IsNullOrEmpty(computerName)) return 0;
            // The host part before the first dot, so "srv1.example" also matches a farm entry
            // named "srv1".
            string shortName = computerName.Split('.')[0];
            var m = farm.Servers.FirstOrDefault(x =>
                string.Equals(x.Name, computerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Name, shortName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.BestName, computerName, StringComparison.OrdinalIgnoreCase));
            // The device list takes precedence. The reported count is used only when the list is
            // empty, and a missing count is 0.
            return m == null ? 0 : (m.Devices.Count > 0 ? m.Devices.Count : (m.DeviceCount ?? 0));
        }

        private static double WorstStoreMbPerSec(ServerResult r)
        {
            var rates = r.Stores.Where(s => s.State == StoreMeasureState.Measured && s.MeanReadBytesPerSec.HasValue).ToList();
            // Reports the highest mean read rate among measured stores, in MiB/s: 52,428,800 B/s
            // gives 50. With no measured rate the result is 0.
            return rates.Count == 0 ? 0 : rates.Max(s => s.MeanReadBytesPerSec.Value) / (1024.0 * 1024.0);
        }

        /// <summary>
        /// The disk images of a server's devices with the number of devices using each, grouped
        /// by the image file regardless of case, most used first.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, int>> ImagesOf(string computerName, FarmInfo farm)
        {
            if (farm == null || string.IsNullOrEmpty(computerName)) return new KeyValuePair<string, int>[0];
            string shortName = computerName.Split('.')[0];
            var m = farm.Servers.FirstOrDefault(x =>
                string.Equals(x.Name, computerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Name, shortName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.BestName, computerName, StringComparison.OrdinalIgnoreCase));
            // An unknown server yields an empty list, never null.
            if (m == null) return new KeyValuePair<string, int>[0];
            // Devices without a disk name are skipped. Each group keeps the spelling of the first
            // device seen.
            return m.Devices.Where(d => !string.IsNullOrWhiteSpace(d.Disk))
                .GroupBy(d => d.Disk, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                .ToList();
        }
    }
}
