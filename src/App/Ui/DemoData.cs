/*
 * Fabricates complete ServerResult objects for a demo without touching any machine, then turns
 * them into the rows and notes the UI shows. Server builds one result: 60 samples that follow a
 * sine wave plus seeded jitter, the means a run would compute from them, and finally the real
 * Assessor's verdicts. Results builds the four servers anew on every call, and Rows and Notes each
 * map that list into view objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>
    /// Invented results for the demo table and the chart screenshot: four servers with 60
    /// samples each, one of them incomplete, judged by the real Assessor.
    /// </summary>
    public static class DemoData
    {
        private const double Gib = 1024.0 * 1024 * 1024;
        /// <summary>
        /// The same path is the store's spec and the key of each sample's store readings, which
        /// Rows looks up again for the chart series.
        /// </summary>
        private const string Store = @"D:\Store";

        /// <summary>A measured server with samples, a measured store and the memory means.</summary>
        public static ServerResult ChartResult() => Server("pvs01.lab.local", 64, 0.30, 0.4, 4, true);

        /// <summary>
        /// Each call rebuilds the results, and the fixed seeds make every build identical, so Rows
        /// and Notes describe the same numbers. Read rates are divided by 1,048,576 to give MB/s. A
        /// sample without the store key, as on the unmeasured server, plots as 0.
        /// </summary>
        public static List<RowView> Rows() => Results().Select(r => new RowView
        {
            Result = r,
            Server = r.ComputerName,
            Subline = Texts.StoreSubline(r, 4, 6),
            Ram = Texts.Gb(r.TotalPhysicalMemory),
            Verdict = r.Verdict,
            VerdictText = Texts.Ram(r.RamVerdict),
            RamState = r.RamVerdict,
            Provisional = r.Provisional,
            StoreReads = Texts.StoreReadsCell(r),
            StoreReadsRate = Texts.StoreReadsRateCell(r),
            StoreNa = !r.Stores.Any(s => s.State == StoreMeasureState.Measured),
            NetworkSent = Texts.NetworkSentCell(r),
            NetworkSentRate = Texts.NetworkSentRateCell(r),
            TotalBytes = r.TotalPhysicalMemory,
            CitrixBytes = CitrixSizing.RecommendedBytes(6),
            CitrixTodayBytes = CitrixSizing.RecommendedBytes(4),
            Available = Texts.GbFine(r.MeanAvailableBytes.Value),
            AvailablePercent = Texts.Percent(r.AvailablePercent.Value),
            Split = r.MemorySplitOf(),
            Series = r.Samples.Select(s => s.Stores.TryGetValue(Store, out var b) ? b.ReadBytesPerSec / 1048576.0 : 0).ToList(),
            Mean = r.Stores[0].MeanReadBytesPerSec / 1048576.0,
        }).ToList();

        /// <summary>
        /// The label is the host part before the first dot, so pvs03.lab.local shows as pvs03.
        /// Notes are emphasised for every server whose RAM verdict is TooLittle.
        /// </summary>
        public static List<NoteView> Notes() => Results()
            .SelectMany(r => r.Notes.Select(n => new NoteView
            {
                Label = r.ComputerName.Split('.')[0],
                Text = Texts.Note(n),
                Emphasis = r.RamVerdict == RamVerdict.TooLittle,
            })).ToList();

        private static IEnumerable<ServerResult> Results() => new[]
        {
            ChartResult(),
            Server("pvs02.lab.local", 48, 0.12, 2.5, 7, true),
            Server("pvs03.lab.local", 32, 0.06, 14.0, 9, true),
            Server("pvs04.lab.local", 64, 0.22, 0.8, 5, false),
        };

        /// <summary>
        /// One server measured for 15 minutes at 15 s. Free memory, store reads and network
        /// traffic wave around the given means; an unmeasured store makes the result incomplete.
        /// </summary>
        private static ServerResult Server(string name, int gb, double freeShare, double readMbPerSec, int seed, bool storeMeasured)
        {
            // A fixed seed per server makes the jitter, and so the whole demo, the same every
            // time.
            var rnd = new Random(seed);
            ulong total = (ulong)(gb * Gib);
            var start = new DateTimeOffset(2026, 1, 12, 9, 0, 0, TimeSpan.FromHours(1));
            var r = new ServerResult
            {
                ComputerName = name, Status = ResultStatus.Completed, OsCaption = "Windows Server 2022", SystemDrive = "C:",
                TotalPhysicalMemory = total, LogicalProcessors = 8, Uptime = TimeSpan.FromDays(9),
                StartedAt = start, FinishedAt = start.AddMinutes(15), PlannedSamples = 60, NetworkAdapter = "Ethernet0",
            };
            r.Stores.Add(new StoreResult
            {
                Spec = new StoreSpec(Store, "Store", 6),
                State = storeMeasured ? StoreMeasureState.Measured : StoreMeasureState.NotMeasurable,
                CounterInstance = "1 D:", DiskIndex = 1,
            });
            // 60 samples at 15 s cover 900 s, matching PlannedSamples and FinishedAt. Each
            // timestamp marks the end of its interval, so the first is 15 s after StartedAt and
            // the last equals FinishedAt.
            for (int i = 0; i < 60; i++)
            {
                // The sine term moves between -0.25 and +0.25 and the jitter between -0.05 and
                // +0.05, so wave stays within 0.7 to 1.3.
                double wave = 1 + 0.25 * Math.Sin(i / 6.0) + 0.1 * (rnd.NextDouble() - 0.5);
                // Free memory uses 2 - wave, so it sinks as load rises. At wave 1, a 64 GB server
                // with share 0.30 has 19.2 GiB available.
                var s = new Sample
                {
                    Timestamp = start.AddSeconds(15 * (i + 1)),
                    IntervalSeconds = 15,
                    AvailableBytes = (ulong)(total * freeShare * (2 - wave)),
                    StandbyCacheNormalPriorityBytes = (ulong)(total * freeShare * 0.8 * (2 - wave)),
                    StandbyCacheReserveBytes = (ulong)(total * 0.02),
                    CacheBytes = (ulong)(total * 0.05),
                    ModifiedPageListBytes = (ulong)(40 * 1048576 * wave),
                    PagesInputPerSec = 30 * wave,
                    NetworkSentBytesPerSec = 6 * 1048576 * wave,
                };
                // Reads grow with wave squared, so they range from 0.49 to 1.69 times
                // readMbPerSec. An unmeasured store gets no entry at all.
                if (storeMeasured) s.Stores[Store] = new StoreSample { ReadBytesPerSec = readMbPerSec * 1048576 * wave * wave, ReadsPerSec = 40 * wave };
                r.Samples.Add(s);
            }
            // The means are taken as doubles, since Average has no ulong overload.
            r.MeanAvailableBytes = (ulong)r.Samples.Average(s => (double)s.AvailableBytes);
            r.MeanStandbyNormalBytes = (ulong)r.Samples.Average(s => (double)s.StandbyCacheNormalPriorityBytes);
            r.MeanStandbyReserveBytes = (ulong)(total * 0.02);
            r.MeanCacheBytes = (ulong)(total * 0.05);
            r.MeanModifiedPageListBytes = (ulong)r.Samples.Average(s => (double)s.ModifiedPageListBytes);
            r.MeanPagesInputPerSec = r.Samples.Average(s => s.PagesInputPerSec);
            r.MeanNetworkSentBytesPerSec = r.Samples.Average(s => s.NetworkSentBytesPerSec.Value);
            r.NetworkSentBytesInWindow = r.MeanNetworkSentBytesPerSec * 900;
            // Only measured servers have the store key in each sample, so indexing it on the
            // others would fail.
            if (storeMeasured) r.Stores[0].MeanReadBytesPerSec = r.Samples.Average(s => s.Stores[Store].ReadBytesPerSec);
            // Assessment reads the means and samples set above, so it has to come last.
            new Assessor().Assess(r);
            return r;
        }
    }
}
