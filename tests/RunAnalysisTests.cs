/*
 * Checks the analysis over measured runs: comparing repeated runs of one server, choosing a
 * reference server in a farm, anonymizing names across run and farm, and the sample chart's
 * playback and keys. Result sets the verdict directly and controls free memory as a share of RAM.
 * Compare wraps each tuple in its own run for pvs01 and expects exactly one comparison. Tests that
 * compare texts first call L.Init("en"), because wording follows the current language.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.App.Ui;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;
using PvsRamHealthCheck.Core.Report;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    // The analysis calls on measured runs.
    public class RunAnalysisTests
    {
        private const ulong Gb = 1UL << 30;
        private static readonly DateTimeOffset Day1 = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

        /// <summary>A result on the verdict grid with the given free share of 100 GB.</summary>
        private static ServerResult Result(string name, RamVerdict verdict, double freeShare, DateTimeOffset at, ulong ram = 100 * Gb)
        {
            // Available memory is 10 GB of standby plus freeShare × ram, so the free part beyond
            // standby equals the share. The shares 0.2 to 0.3 reappear as "free 20-30 %" in the
            // first test.
            var r = new ServerResult
            {
                ComputerName = name, RamVerdict = verdict, FinishedAt = at, TotalPhysicalMemory = ram,
                MeanStandbyNormalBytes = 10 * Gb, MeanAvailableBytes = 10 * Gb + (ulong)(freeShare * ram), CoverageVerdict = Verdict.Green,
            };
            // Gives every result the standard number of 15-second samples.
            for (int i = 0; i < MeasurementOptions.StandardSampleCount; i++) r.Samples.Add(new Sample { IntervalSeconds = 15 });
            return r;
        }

        /// <summary>
        /// Days may be fractional, so the span between runs can fall short of whole days.
        /// </summary>
        private static ServerComparison Compare(params (RamVerdict Verdict, double Free, double Days)[] runs) =>
            RunComparison.Compare(runs.Select(x =>
            {
                var run = new MeasurementRun();
                run.Results.Add(Result("pvs01", x.Verdict, x.Free, Day1.AddDays(x.Days)));
                return run;
            })).Single();

        [Fact]
        public void ThreeQuietRunsOverTwoDaysConfirmTheSurplus()
        {
            L.Init("en");
            // Three quiet runs one day apart, with 20 %, 30 % and 25 % free.
            var c = Compare((RamVerdict.Quiet, 0.2, 0), (RamVerdict.Quiet, 0.3, 1), (RamVerdict.Quiet, 0.25, 2));

            Assert.Equal((SurplusOutcome.Confirmed, RamVerdict.TooMuch), (c.Surplus, c.Verdict));
            Assert.Equal("3 runs over 2 days, free 20-30 %", Texts.ComparisonSubline(c));
            var notes = Texts.ComparisonNotes(c);
            Assert.Equal(new[] { false, true }, notes.Select(n => n.Item2));
            // "20" is the lowest of the three free shares.
            Assert.Equal(L.Get("Note_SurplusConfirmed", "3", "2", "20"), notes[1].Item1);
        }

        [Fact]
        public void OutliersFillsAndShortPeriodsAreNoSurplus()
        {
            // One TooLittle run between two quiet ones is an outlier reported with its finish
            // time, and no statement is made.
            var single = Compare((RamVerdict.Quiet, 0.2, 0), (RamVerdict.TooLittle, 0.2, 1), (RamVerdict.Quiet, 0.2, 2));
            Assert.Equal((SurplusOutcome.SingleOutlier, RamVerdict.NoStatement, Day1.AddDays(1)), (single.Surplus, single.Verdict, single.OutlierAt.Value));

            // Two TooLittle runs mean the store was read from, and TooLittle stands.
            var twice = Compare((RamVerdict.TooLittle, 0.2, 0), (RamVerdict.TooLittle, 0.2, 1), (RamVerdict.Quiet, 0.2, 2));
            Assert.Equal((SurplusOutcome.ReadFromStore, RamVerdict.TooLittle), (twice.Surplus, twice.Verdict));

            // A Fits run with only 5 % free means the surplus filled up, so the verdict is Fits.
            var filled = Compare((RamVerdict.Quiet, 0.3, 0), (RamVerdict.Fits, 0.05, 1), (RamVerdict.Quiet, 0.3, 2));
            Assert.Equal((SurplusOutcome.Filled, RamVerdict.Fits), (filled.Surplus, filled.Verdict));

            // These runs span 1.9 days, against the 2 days of the confirmed case, so the period is
            // too short.
            var shortPeriod = Compare((RamVerdict.Quiet, 0.3, 0), (RamVerdict.Quiet, 0.3, 0.5), (RamVerdict.Quiet, 0.3, 1.9));
            Assert.Equal((SurplusOutcome.PeriodTooShort, RamVerdict.NoStatement), (shortPeriod.Surplus, shortPeriod.Verdict));
        }

        [Fact]
        public void ReferenceIsTheSmallestGreenFinalServerWithAsManyDevices()
        {
            // 32 GB and three devices, one for each disk entry.
            var needy = Result("pvs01", RamVerdict.TooLittle, 0.01, Day1, 32 * Gb);
            var run = new MeasurementRun();
            run.Results.Add(needy);
            run.Results.Add(Result("pvs02", RamVerdict.Quiet, 0.2, Day1, 64 * Gb));
            run.Results.Add(Result("pvs03.lab", RamVerdict.Quiet, 0.2, Day1, 48 * Gb));
            // Marked provisional, so it is passed over despite 40 GB and 9 devices.
            var provisional = Result("pvs04", RamVerdict.Quiet, 0.2, Day1, 40 * Gb);
            provisional.Provisional = true;
            run.Results.Add(provisional);
            run.Results.Add(Result("pvs05", RamVerdict.Quiet, 0.2, Day1, 36 * Gb));
            var farm = new FarmInfo();
            farm.Servers.Add(FarmAnalysisTests.Server("pvs01", disks: new[] { "win10", "WIN10", "office" }));
            farm.Servers.Add(FarmAnalysisTests.Server("pvs02", deviceCount: 5));
            farm.Servers.Add(FarmAnalysisTests.Server("pvs03", deviceCount: 3));
            farm.Servers.Add(FarmAnalysisTests.Server("pvs04", deviceCount: 9));
            farm.Servers.Add(FarmAnalysisTests.Server("pvs05", deviceCount: 2));

            // pvs05 has 36 GB but only 2 devices, and pvs04 is provisional. Of pvs02 (64 GB) and
            // pvs03 (48 GB) the smaller wins, and its result name pvs03.lab matches farm server
            // pvs03.
            var reference = FarmReference.Find(needy, run, farm);

            Assert.Equal(("pvs03.lab", 48 * Gb, 3), (reference.Server, reference.Ram, reference.Devices));
            Assert.False(FarmReference.HasSurplus(run.Results[1]));
            // "pvs01.lab" finds pvs01. Images are counted ignoring case, keeping the first
            // spelling.
            Assert.Equal(new[] { "win10:2", "office:1" }, FarmReference.ImagesOf("pvs01.lab", farm).Select(kv => kv.Key + ":" + kv.Value));
        }

        [Fact]
        public void AnonymizerGivesOneAliasAcrossRunAndFarmAndLeavesNoOriginal()
        {
            // The same original names appear in the result name, the store path and name, the
            // counter instance, the sample key and both notes.
            var r = Result("CTX-PVS01.corp.local", RamVerdict.Quiet, 0.2, Day1);
            r.Stores.Add(new StoreResult { Spec = new StoreSpec(@"\\nyc-nas\pvs-store", "NYC-Store"), CounterInstance = @"\\nyc-nas\pvs-store" });
            r.Samples[0].Stores[@"\\nyc-nas\pvs-store"] = new StoreSample();
            r.Notes.Add(new Note(NoteCode.StoreReadsHigh, @"\\nyc-nas\pvs-store", "1.0", "2.0"));
            r.Notes.Add(new Note(NoteCode.ConnectionFailed, "CTX-PVS01.corp.local refused CTX-PVS02"));
            var run = new MeasurementRun();
            run.Results.Add(r);
            var farm = new FarmInfo { Name = "NYC-Farm" };
            farm.Servers.Add(new FarmServer { Name = "CTX-PVS01", Fqdn = "ctx-pvs01.corp.local", Site = "NYC" });
            farm.Servers.Add(new FarmServer { Name = "CTX-PVS02", Site = "NYC" });

            // Rewrites run and farm in place.
            Anonymizer.Apply(run, farm);

            Assert.Equal("PVS01", r.ComputerName);
            Assert.Equal(new[] { "PVS01", "PVS02" }, farm.Servers.Select(s => s.Name));
            // The full name is replaced by the same alias, not by an anonymized full name.
            Assert.Equal("PVS01", farm.Servers[0].Fqdn);
            Assert.Equal(("Farm", "Site1"), (farm.Name, farm.Servers[0].Site));
            Assert.Equal(@"\\fileserver\Store1", r.Stores[0].Spec.Path);
            // The sample key is renamed along with the store path, so per-sample lookups by path
            // still work.
            Assert.Equal(r.Stores[0].Spec.Path, r.Samples[0].Stores.Keys.Single());
            string all = string.Join(" ", r.Notes.SelectMany(n => n.Args)) + r.Stores[0].CounterInstance + r.Stores[0].Spec.Name;
            // Searches note arguments, counter instance and store name, ignoring case, for any
            // fragment of the original names.
            foreach (var original in new[] { "CTX", "corp", "nyc" })
                Assert.DoesNotContain(original, all, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void ChartPlaysBackAndAsksToPauseOnSpace()
        {
            L.Init("en");
            var result = DemoData.ChartResult();
            using (var chart = new SampleChartForm(result))
            {
                // The heading is the only label with text. Its full text is kept to compare
                // against after playback ends.
                var head = chart.Controls.OfType<Label>().Single(l => l.Text.Length > 0);
                string full = head.Text;

                chart.ShowProgress(5);
                // During playback the heading shows 5 and 60 and the time of sample index 4, the
                // fifth sample.
                Assert.Equal(L.Get("Chart_HeadPlayback", 5, 60, result.Samples[4].Timestamp.ToString("T")), head.Text);
                chart.ShowProgress(500);
                // A position past the last sample brings back the full heading.
                Assert.Equal(full, head.Text);

                int pauses = 0;
                chart.PauseRequested += (s, e) => pauses++;
                // ProcessCmdKey is protected, so it is called through reflection. Returning true
                // means Space was handled, and PauseRequested fires once.
                var key = typeof(SampleChartForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.True((bool)key.Invoke(chart, new object[] { new Message(), Keys.Space }));
                Assert.Equal(1, pauses);
            }
        }
    }
}
