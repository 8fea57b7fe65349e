using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment
{
    /// <summary>
    /// One Server across several runs of the same farm — the honest way to see whether a
    /// "tidy" verdict is one day that looked peaceful or the period that repeats.
    /// </summary>
    public sealed class ServerComparison
    {
        public string ComputerName;
        public int Runs;
        public DateTimeOffset First, Last;
        public TimeSpan Span { get { return Last - First; } }
        public double MinFreeShare, MaxFreeShare;          // fraction free, Physical Memory scope
        public int TooLittleRuns;                          // runs that saw pressure
        public DateTimeOffset? OutlierAt;                  // where that run was
        public double OutlierBytes;                        // bytes read from the stores in that run
        public SurplusOutcome Surplus;
        public RamVerdict Verdict;
        /// <summary>The server's device count differed between runs.</summary>
        public bool DevicesMoved
        {
            get
            {
                // Runs without device data (-1) are excluded, so a missing farm snapshot never
                // counts as a move.
                var n = DeviceCounts.Where(d => d >= 0).ToList();
                return n.Count > 1 && n.Min() != n.Max();
            }
        }

        /// <summary>
        /// The runs used measurement windows that differ by more than two minutes.
        /// </summary>
        public bool WindowsDiffer
        {
            // Example: windows of 10 and 13 minutes differ; 10 and 12 do not.
            get { return WindowMinutes.Count > 1 && (WindowMinutes.Max() - WindowMinutes.Min()) > 2.0; }
        }

        // Per run, in time order.
        public List<DateTimeOffset> RunTimes = new List<DateTimeOffset>();
        /// <summary>Devices of the server in each run; -1 where the run carried no device data.</summary>
        public List<int> DeviceCounts = new List<int>();
        public List<double> WindowMinutes = new List<double>();
    }

    /// <summary>One measured run with the farm data of its time.</summary>
    public sealed class ComparedRun
    {
        public MeasurementRun Run;
        public FarmInfo Farm;
    }

    /// <summary>
    /// One farm measured several times, compared per Server. Comparing runs says whether a
    /// verdict held on THIS day or EVERY day, and whether one day looked different.
    ///
    /// A server is "confirmed too much memory" only when it was measured at least
    /// <see cref="MinimumRuns"/> times across at least <see cref="MinimumSpan"/> and its free
    /// share never fell below <see cref="SurplusFreeShare"/> in any of those runs.
    /// </summary>
    public static class RunComparison
    {
        /// <summary>
        /// 2 days: the shortest period over which a surplus can be confirmed.
        /// </summary>
        public static readonly TimeSpan MinimumSpan = TimeSpan.FromDays(2);

        /// <summary>
        /// The free share that every run of the period has to keep for a surplus to be
        /// confirmed.
        /// </summary>
        public const double SurplusFreeShare = 0.1;

        public const int MinimumRuns = 3;

        public static IReadOnlyList<ServerComparison> Compare(IEnumerable<MeasurementRun> runs)
        {
            // Runs passed without farm data get a null Farm, so every device count becomes -1.
            return Compare((runs ?? Enumerable.Empty<MeasurementRun>()).Select(r => new ComparedRun { Run = r }));
        }

        public static IReadOnlyList<ServerComparison> Compare(IEnumerable<ComparedRun> runs)
        {
            // Names are compared case-insensitively, and the first spelling seen becomes the
            // reported name. A short and a fully qualified name still form separate entries.
            var byServer = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var cr in runs ?? Enumerable.Empty<ComparedRun>())
            {
                var r = cr == null ? null : cr.Run;
                if (r == null) continue;
                foreach (var result in r.Results)
                {
                    if (result?.ComputerName == null || !result.OnVerdictGrid) continue;
                    List<Entry> list;
                    if (!byServer.TryGetValue(result.ComputerName, out list))
                        byServer[result.ComputerName] = list = new List<Entry>();
                    // Device counts come from the farm data of the same run, not from the latest
                    // one.
                    list.Add(new Entry { At = When(r, result), Result = result, Devices = DevicesOf(cr.Farm, result.ComputerName) });
                }
            }
            return byServer.Select(kv => Evaluate(kv.Key, kv.Value))
                .OrderBy(c => c.ComputerName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The server's device count in the farm data of that run. Minus one when that run
        /// carried no device data or does not know the server.
        /// </summary>
        private static int DevicesOf(FarmInfo farm, string computerName)
        {
            // A farm with no device lists at all counts as no data. A known server that has an
            // empty list still returns 0.
            if (farm == null || !farm.Servers.Any(x => x.Devices.Count > 0)) return -1;
            string host = computerName.Split('.')[0];
            var server = farm.Servers.FirstOrDefault(x =>
                string.Equals(x.Name?.Split('.')[0], host, StringComparison.OrdinalIgnoreCase));
            return server == null ? -1 : server.Devices.Count;
        }

        private static DateTimeOffset When(MeasurementRun run, ServerResult r)
        {
            // Prefers the server's own finish time, then the run's finish time, then the server's
            // start time when the run's finish is unset.
            return r.FinishedAt ?? (run.FinishedAt == default(DateTimeOffset) ? r.StartedAt : run.FinishedAt);
        }

        private sealed class Entry
        {
            public DateTimeOffset At;
            public ServerResult Result;
            public int Devices;                            // devices in that run, -1 if unknown
        }

        private static ServerComparison Evaluate(string name, List<Entry> runs)
        {
            // Sorts in place so First, Last and every per-run list follow time order.
            runs.Sort((a, b) => a.At.CompareTo(b.At));
            var ordered = runs.Select(t => t.Result).ToList();
            var c = new ServerComparison
            {
                ComputerName = name, Runs = ordered.Count,
                First = runs.First().At, Last = runs.Last().At,
                TooLittleRuns = ordered.Count(r => r.RamVerdict == RamVerdict.TooLittle),
            };
            c.RunTimes.AddRange(runs.Select(t => t.At));
            c.DeviceCounts.AddRange(runs.Select(t => t.Devices));
            c.WindowMinutes.AddRange(ordered.Select(r => r.WindowSeconds / 60.0));
            var shares = ordered.Select(FreeShare).Where(s => s.HasValue).Select(s => s.Value).ToList();
            // When no run has a memory split, both shares stay 0.
            c.MinFreeShare = shares.Count > 0 ? shares.Min() : 0;
            c.MaxFreeShare = shares.Count > 0 ? shares.Max() : 0;

            // A single day short of memory among enough tidy days is an outlier, not a verdict;
            // that day and what was read from the stores on it are worth naming.
            if (c.TooLittleRuns == 1 && c.Runs >= MinimumRuns)
            {
                // The branch guarantees exactly one such run, so First finds it.
                var odd = ordered.First(r => r.RamVerdict == RamVerdict.TooLittle);
                c.OutlierAt = runs.First(t => t.Result == odd).At;
                // Sums what was read from measured stores only; a missing value counts as 0.
                c.OutlierBytes = odd.Stores.Where(s => s.State == StoreMeasureState.Measured).Sum(s => s.ReadBytesInWindow ?? 0);
                c.Verdict = RamVerdict.NoStatement;
                c.Surplus = SurplusOutcome.SingleOutlier;
                return c;
            }
            // Reached with two or more pressure runs, or with one pressure run among fewer than
            // MinimumRuns.
            if (c.TooLittleRuns > 0)
            {
                c.Verdict = RamVerdict.TooLittle;
                c.Surplus = SurplusOutcome.ReadFromStore;
                return c;
            }
            // Runs that all lack a statement are reported the same way as a period that is too
            // short.
            if (!ordered.Any(r => r.RamVerdict == RamVerdict.Quiet || r.RamVerdict == RamVerdict.Fits))
            {
                c.Verdict = RamVerdict.NoStatement;
                c.Surplus = SurplusOutcome.PeriodTooShort;
                return c;
            }
            // Example: 3 runs spread over 1 day 23 hours are still too short.
            if (c.Runs < MinimumRuns || c.Span < MinimumSpan)
            {
                c.Verdict = RamVerdict.NoStatement;
                c.Surplus = SurplusOutcome.PeriodTooShort;
                return c;
            }
            c.Verdict = RamVerdict.Fits;
            c.Surplus = SurplusFor(c, shares);
            // Only a confirmed surplus turns Fits into TooMuch.
            if (c.Surplus == SurplusOutcome.Confirmed) c.Verdict = RamVerdict.TooMuch;
            return c;
        }

        private static SurplusOutcome SurplusFor(ServerComparison c, List<double> shares)
        {
            if (shares.Count == 0) return SurplusOutcome.NoSpareMemory;
            // Example: a maximum of 0.08 free means no spare memory, and shares from 0.07 to 0.25
            // mean Filled.
            if (c.MaxFreeShare < SurplusFreeShare) return SurplusOutcome.NoSpareMemory;
            if (c.MinFreeShare < SurplusFreeShare) return SurplusOutcome.Filled;
            if (c.Runs < MinimumRuns || c.Span < MinimumSpan) return SurplusOutcome.PeriodTooShort;
            return SurplusOutcome.Confirmed;
        }

        private static double? FreeShare(ServerResult r)
        {
            var s = r.MemorySplitOf();
            // Runs without a memory split give null and are left out of the minimum and maximum.
            return s.HasValue ? s.Value.Share(s.Value.Free) : (double?)null;
        }
    }
}
