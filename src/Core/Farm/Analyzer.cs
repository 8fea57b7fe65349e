/*
 * Measures how device retry counters behave across a farm. RetryDelta pairs two FarmInfo snapshots
 * and matches devices by name. It turns the retry growth of each device that stayed on the same
 * server and port into per-server rows and farm totals. Elevated then flags servers whose share
 * stands well above the median of their peers. RetryStats summarizes one snapshot's raw counters
 * per server and farm-wide, and SiteGrouping decides from site counts whether splitting servers
 * into groups would pay off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Measurement;

namespace PvsRamHealthCheck.Core.Farm
{
    public sealed class RetryDelta
    {
        /// <summary>
        /// Servers with fewer matched devices than this are left out of peer comparison, and the
        /// whole delta is not Usable below it.
        /// </summary>
        public const int MinDevices = 20;
        public const double ElevationFactor = 3.0;
        public const double MinimumBaselineShare = 0.02;

        public List<ServerRetryDelta> Servers = new List<ServerRetryDelta>();

        public DateTimeOffset From;
        public DateTimeOffset To;
        public int Devices;
        public int WithRetries;
        public int Total;
        public TimeSpan Span { get { return To - From; } }

        /// <summary>
        /// Counts of devices in the later snapshot that give no delta: Moved changed server or
        /// port, Rebooted has a lower counter than before, and Gone has no entry in the earlier
        /// snapshot.
        /// </summary>
        public int Moved;
        public int Rebooted;
        public int Gone;

        public double FarmShare { get { return Devices <= 0 ? 0 : (double)WithRetries / Devices; } }
        public double FarmMean { get { return Devices <= 0 ? 0 : (double)Total / Devices; } }

        private List<ServerRetryDelta> Comparable
        {
            get { return Servers.Where(s => s.Devices >= MinDevices).ToList(); }
        }

        /// <summary>
        /// Median share of the other comparable servers, floored at MinimumBaselineShare so that
        /// near-zero peers do not make small shares look elevated. With no peers it returns
        /// double.MaxValue, so Elevated cannot flag a lone server.
        /// </summary>
        public double BaselineFor(ServerRetryDelta self)
        {
            var others = Comparable.Where(s => !ReferenceEquals(s, self)).Select(s => s.Share).ToList();
            if (others.Count == 0) return double.MaxValue;
            return Math.Max(MinimumBaselineShare, Statistics.Median(others) ?? 0.0);
        }

        public IEnumerable<ServerRetryDelta> Elevated
        {
            // Example: if the other servers' median share is 0.01, the 0.02 floor applies, and a
            // server needs a share of at least 0.06 to be listed.
            get { return Comparable.Where(s => s.Share > 0 && s.Share >= ElevationFactor * BaselineFor(s)); }
        }

        public bool Usable { get { return Devices >= MinDevices && Span > TimeSpan.Zero; } }

        public static RetryDelta Between(FarmInfo earlier, DateTimeOffset from, FarmInfo later, DateTimeOffset to)
        {
            var d = new RetryDelta { From = from, To = to };
            if (earlier == null || later == null) return d;

            // Earlier devices keyed by name, ignoring case, holding server, port and retry
            // counter; a name seen twice keeps its last entry.
            var before = new Dictionary<string, Tuple<string, int, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in earlier.Servers)
                foreach (var dev in s.Devices)
                    if (!string.IsNullOrEmpty(dev.Name))
                        before[dev.Name] = Tuple.Create(s.Name, dev.Port, dev.Retries);

            foreach (var s in later.Servers)
            {
                var deltas = new List<int>();
                var row = new ServerRetryDelta { Server = s.Name };
                foreach (var dev in s.Devices)
                {
                    if (string.IsNullOrEmpty(dev.Name)) continue;
                    Tuple<string, int, int> was;
                    // Each device lands in at most one bucket, checked in this order, and only
                    // devices passing all three checks contribute a delta.
                    if (!before.TryGetValue(dev.Name, out was)) { d.Gone++; continue; }
                    if (!string.Equals(was.Item1, s.Name, StringComparison.OrdinalIgnoreCase) || was.Item2 != dev.Port) { d.Moved++; continue; }
                    if (dev.Retries < was.Item3) { d.Rebooted++; continue; }

                    // Deltas of 0, 4 and 10 on one server give Devices 3, Total 14 and WithRetries
                    // 2.
                    int delta = dev.Retries - was.Item3;
                    deltas.Add(delta);
                    row.Total += delta;
                    if (delta > 0) row.WithRetries++;
                    if (delta > row.Max) { row.Max = delta; row.TopDevice = dev.Name; }
                }
                // Servers with no matched device get no row and add nothing to the farm totals.
                if (deltas.Count == 0) continue;
                row.Devices = deltas.Count;
                row.Mean = Statistics.Mean(deltas.Select(v => (double)v).ToList()) ?? 0.0;
                row.Median = Statistics.Median(deltas.Select(v => (double)v).ToList()) ?? 0.0;
                row.TotalWithoutTopDevice = row.Total - row.Max;
                d.Servers.Add(row);
                d.Devices += row.Devices;
                d.WithRetries += row.WithRetries;
                d.Total += row.Total;
            }
            // Rows are sorted by Share, then by Total, both descending, then by server name so
            // that ties list in a fixed order.
            d.Servers = d.Servers.OrderByDescending(x => x.Share).ThenByDescending(x => x.Total)
                         .ThenBy(x => x.Server, StringComparer.OrdinalIgnoreCase).ToList();
            return d;
        }

        public static RetryDelta Widest(IEnumerable<Tuple<FarmInfo, DateTimeOffset>> collections)
        {
            // Snapshots that are null or hold no devices at all are dropped. The earliest and
            // latest of the rest define the widest window, and fewer than two give null.
            var ordered = (collections ?? Enumerable.Empty<Tuple<FarmInfo, DateTimeOffset>>())
                .Where(c => c != null && c.Item1 != null && c.Item1.Servers.Any(s => s.Devices.Count > 0))
                .OrderBy(c => c.Item2).ToList();
            if (ordered.Count < 2) return null;
            return Between(ordered[0].Item1, ordered[0].Item2, ordered[ordered.Count - 1].Item1, ordered[ordered.Count - 1].Item2);
        }
    }

    public sealed class RetryStats
    {
        public const int Threshold = 100;
        public const int MinDevices = 20;

        public int Devices;
        public int TotalRetries;
        public double? Mean, Median, P90;
        public int Max;
        public int OverThreshold;

        public bool Comparable { get { return Devices >= MinDevices; } }

        public bool IsUniformlyElevated(double farmMedian, double factor = 2.0)
        {
            // With farmMedian 5 and the default factor 2, a server with at least 20 devices needs
            // a median of 10 or more.
            return Comparable && Median.HasValue && farmMedian > 0 && Median.Value >= farmMedian * factor;
        }

        /// <summary>
        /// Null devices are skipped, and OverThreshold counts devices at or above Threshold, so
        /// exactly 100 retries counts.
        /// </summary>
        public static RetryStats Compute(IEnumerable<FarmDevice> devices)
        {
            var list = (devices ?? Enumerable.Empty<FarmDevice>()).Where(d => d != null).ToList();
            var r = list.Select(d => (double)d.Retries).ToList();
            return new RetryStats
            {
                Devices = list.Count,
                TotalRetries = list.Sum(d => d.Retries),
                Mean = Statistics.Mean(r),
                Median = Statistics.Median(r),
                P90 = Statistics.Percentile(r, 0.90),
                Max = list.Count == 0 ? 0 : list.Max(d => d.Retries),
                OverThreshold = list.Count(d => d.Retries >= Threshold),
            };
        }

        public static Dictionary<string, RetryStats> ByServer(FarmInfo farm)
        {
            var d = new Dictionary<string, RetryStats>(StringComparer.OrdinalIgnoreCase);
            if (farm == null) return d;
            // Servers without devices get no entry, and server names that differ only in case
            // overwrite each other.
            foreach (var s in farm.Servers)
                if (s.Devices.Count > 0) d[s.Name] = Compute(s.Devices);
            return d;
        }

        public static double? FarmMedian(FarmInfo farm)
        {
            if (farm == null) return null;
            var all = farm.Servers.SelectMany(s => s.Devices).Select(d => (double)d.Retries).ToList();
            return all.Count == 0 ? (double?)null : Statistics.Median(all);
        }

        public static double? MedianSpread(FarmInfo farm)
        {
            // Ratio of the highest to the lowest positive median among comparable servers; medians
            // of 12 and 4 give 3. Fewer than two such servers give null.
            var medians = ByServer(farm).Values.Where(r => r.Comparable && r.Median.HasValue).Select(r => r.Median.Value).Where(m => m > 0).ToList();
            if (medians.Count < 2) return null;
            return medians.Max() / medians.Min();
        }
    }

    public sealed class SiteGrouping
    {
        public const int MinServers = 6;
        public const int MinImages = 6;
        private const double Headroom = 1.5;

        public string Site = "";
        public int Servers;
        public int Images;
        public int MinImagesPerServer;
        public int MaxImagesPerServer;
        public double AverageImagesPerServer;

        /// <summary>
        /// Images scaled by groupSize and spread over Servers, rounded up: 12 images, 8 servers and
        /// a group size of 2 give ceil(24 / 8) = 3.
        /// </summary>
        public int ImagesPerServerAt(int groupSize)
        {
            if (Servers <= 0 || groupSize <= 0) return 0;
            return (int)Math.Ceiling((double)Images * groupSize / Servers);
        }

        public bool WorthGrouping
        {
            // Continuing that example, AverageImagesPerServer must exceed 1.5 × 3 = 4.5. The
            // average is a stored field set elsewhere, not derived here.
            get { return Servers >= MinServers && Images >= MinImages && AverageImagesPerServer > Headroom * ImagesPerServerAt(2); }
        }
    }
}
