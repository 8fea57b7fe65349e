/*
 * Builds small farms in memory and checks what the stream-sizing, plan, retry-delta and spread
 * calls return for them, so every expected number can be traced back to the servers and devices
 * set up in each test. Server, Farm and Snapshot create the FarmServer and FarmInfo records. The
 * calls under test only read these records, except the last test, which removes a server to make a
 * result disappear. Server is internal because the run-analysis tests reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Model;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    // The farm analysis calls on farms built here.
    public class FarmAnalysisTests
    {
        /// <summary>
        /// Every server spans ports 6890 up to lastPort. Each entry in disks becomes one device on
        /// the first port, named after the server, so repeating an image places it several times on
        /// that server. DeviceCount stays null unless it is given.
        /// </summary>
        internal static FarmServer Server(string name, string site = "A", int? deviceCount = null, int lastPort = 6909,
            int threads = 8, string status = "1", params string[] disks)
        {
            var s = new FarmServer { Name = name, Site = site, FirstPort = 6890, LastPort = lastPort, ThreadsPerPort = threads,
                DeviceCount = deviceCount, StatusRaw = status };
            for (int i = 0; i < disks.Length; i++)
                s.Devices.Add(new FarmDevice { Name = name + "-d" + i, Port = 6890, Disk = disks[i] });
            return s;
        }

        private static FarmInfo Farm(params FarmServer[] servers)
        {
            var farm = new FarmInfo();
            farm.Servers.AddRange(servers);
            return farm;
        }

        /// <summary>
        /// Compares codes by their enum names, so the asserted arrays also fix the order in which
        /// the findings come back.
        /// </summary>
        private static string[] Codes(IEnumerable<StreamFinding> findings) => findings.Select(f => f.Code.ToString()).ToArray();

        [Fact]
        public void StreamSizingFindsThreadsBelowCoresAndFailoverOverload()
        {
            var farm = Farm(Server("pvs01", deviceCount: 100), Server("pvs02", deviceCount: 100), Server("pvs03", deviceCount: 100),
                Server("pvs04", deviceCount: 0, status: "0"));

            // Only pvs01 has a known core count of 16, so only it can get a threads-below-cores
            // finding. pvs04 reports status "0" and carries no devices.
            var findings = StreamSizing.Evaluate(farm, new Dictionary<string, int> { ["pvs01"] = 16 });

            Assert.Equal(new[] { "ThreadsBelowCpus", "FailoverOverload" }, Codes(findings));
            // 136 is 17 × 8, the figure FarmSourceTests asserts as Connections for a 6890–6909
            // range with 8 threads, and 272 is the same 17 × 16 cores.
            Assert.Equal(new[] { "pvs01", "8", "16", "136", "272" }, findings[0].Args);
            // 150 matches the 300 devices of the three streaming servers shared by the two that
            // remain when one fails, against 136 slots each. Being above capacity makes this
            // finding critical.
            Assert.Equal(new[] { "150", "136" }, findings[1].Args);
            Assert.True(findings[1].Critical);
            Assert.Equal(new[] { "pvs01:136", "pvs02:136", "pvs03:136" }, SlotUsage.Of(farm).Select(u => u.Server + ":" + u.Slots));
        }

        [Fact]
        public void FailoverCountsOnlyAnsweringServers()
        {
            var farm = Farm(Server("pvs01", deviceCount: 73), Server("pvs02", deviceCount: 73), Server("pvs03", deviceCount: 74),
                Server("pvs04.lab.local", deviceCount: 500));

            // Passing "PVS04" leaves that server's 500 devices out of the count, and the match
            // ignores both case and the domain suffix.
            var finding = StreamSizing.Evaluate(farm, null, new[] { "PVS04" }).Single();

            Assert.Equal(StreamFindingCode.FailoverTight, finding.Code);
            // 110 is the 220 devices of pvs01–pvs03 over the two servers left after a failure, and
            // 81 is 110 ÷ 136 as a rounded percentage. That is tight, but unlike the previous test
            // it is not over capacity.
            Assert.Equal(new[] { "110", "81", "136" }, finding.Args);
        }

        [Fact]
        public void ConsistencyNeedsAMajorityOfAtLeastThreeServers()
        {
            // In site A, three of four servers share 6890–6909, so pvs04 stands out. Their threads
            // split two against two, so no thread finding follows. Site B has only two servers, so
            // neither of its differences counts.
            var farm = Farm(Server("pvs01"), Server("pvs02"), Server("pvs03", threads: 4), Server("pvs04", lastPort: 6899, threads: 4),
                Server("pvs05", "B"), Server("pvs06", "B", lastPort: 6899));

            var finding = StreamSizing.Evaluate(farm).Single();

            Assert.Equal(StreamFindingCode.PortRangeMismatch, finding.Code);
            // The arguments are the deviating server, its range and port count, then the majority
            // range and its port count.
            Assert.Equal(new[] { "pvs04", "6890-6899", "10", "6890-6909", "20" }, finding.Args);
            Assert.True(finding.Critical);
        }

        [Fact]
        public void PlanGroupsServersNamesStreamTargetsAndAsksForMeasurement()
        {
            string[] images = { "i1", "i2", "i3", "i4", "i5", "i6" };
            // Six servers, each with six devices and the same six images.
            var farm = Farm(Enumerable.Range(1, 6).Select(i => Server("pvs0" + i, deviceCount: 6, disks: images)).ToArray());
            var results = new[] { new ServerResult { RamVerdict = Core.Assessment.RamVerdict.TooLittle },
                                  new ServerResult { RamVerdict = Core.Assessment.RamVerdict.TooLittle } };
            // The thread and port findings name one server in different case and count as one
            // server in StreamCapacity's "1". The imbalance finding does not produce a step of its
            // own.
            var findings = new[]
            {
                new StreamFinding { Code = StreamFindingCode.ThreadsMismatch, Args = new[] { "pvs01" } },
                new StreamFinding { Code = StreamFindingCode.PortRangeMismatch, Args = new[] { "PVS01" } },
                new StreamFinding { Code = StreamFindingCode.Imbalance, Args = new[] { "1", "2" } },
            };

            var steps = FarmPlan.Build(farm, results, findings, null);

            Assert.Equal(new[] { PlanStepCode.StreamCapacity, PlanStepCode.GroupServers, PlanStepCode.MeasureThenHardware }, steps.Select(s => s.Code).ToArray());
            Assert.Equal(new[] { "1", "pvs01" }, steps[0].Args);
            Assert.Equal(new[] { "6", "6", "6", "6", "2", "3" }, steps[1].Args);
            Assert.Equal("A", steps[1].Site);
            // "2" counts the two results whose RAM verdict is TooLittle.
            Assert.Equal(new[] { "2" }, steps[2].Args);
        }

        [Theory]
        [InlineData(9, true)]
        [InlineData(10, false)]
        public void SmallImagesTriggerFromATenthOfPlacements(int bigImages, bool fires)
        {
            // Each big image is placed five times and one small image once. Nine big images give
            // 46 placements over 10 images, and ten give 51 over 11. Only the first case raises
            // the step, with 46 and 10 among its arguments.
            var disks = Enumerable.Range(0, bigImages).SelectMany(i => Enumerable.Repeat("big" + i, 5)).Concat(new[] { "small" }).ToArray();
            var steps = FarmPlan.Build(Farm(Server("pvs01", disks: disks)), null, null, null);

            Assert.Equal(fires, steps.Any(s => s.Code == PlanStepCode.ReduceImages));
            if (fires)
                Assert.Equal(new[] { "1", "1", "46", "1", "10" }, steps.Single().Args);
        }

        [Theory]
        [InlineData(50, true)]
        [InlineData(80, false)]
        public void LoadWeightingWhenDevicesDoNotFollowMemory(int devicesOnLarge, bool raised)
        {
            // The second name has a domain suffix while the memory map uses the short name, so the
            // lookup must match short names.
            var farm = Farm(Server("small", deviceCount: 40), Server("large.lab.local", deviceCount: devicesOnLarge));
            // The large server has four times the memory of the small one. 50 devices against 40
            // raises the step, and 80 does not.
            var memory = new Dictionary<string, ulong> { ["small"] = 16UL << 30, ["large"] = 64UL << 30 };

            var step = FarmPlan.Build(farm, null, null, memory).SingleOrDefault();

            Assert.Equal(raised, step != null);
            if (raised) Assert.Equal(new[] { "16", "40", "64", "50" }, step.Args);
        }

        /// <summary>
        /// Makes one FarmServer per distinct server name, holding only device names, ports and
        /// retry counters. No port range, threads or status are set.
        /// </summary>
        private static FarmInfo Snapshot(params (string Server, string Device, int Port, int Retries)[] devices)
        {
            var farm = new FarmInfo();
            foreach (var g in devices.GroupBy(d => d.Server))
            {
                var s = new FarmServer { Name = g.Key };
                s.Devices.AddRange(g.Select(d => new FarmDevice { Name = d.Device, Port = d.Port, Retries = d.Retries }));
                farm.Servers.Add(s);
            }
            return farm;
        }

        [Fact]
        public void RetryDeltaCountsMatchedDevicesAndSetsAsideMovedRebootedAndNew()
        {
            var t0 = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
            // Relative to earlier: D1 differs only in case, d2's counter falls, d3 changes port,
            // d4 is unchanged, and d5 exists only in later.
            var earlier = Snapshot(("s1", "d1", 1, 5), ("s1", "d2", 1, 10), ("s1", "d3", 2, 7), ("s1", "d4", 1, 3));
            var later = Snapshot(("s1", "D1", 1, 8), ("s1", "d2", 1, 2), ("s1", "d3", 3, 7), ("s1", "d4", 1, 3), ("s1", "d5", 1, 150));

            // The snapshots are passed out of order. The empty farm is the earliest, yet From
            // comes out as t0.
            var delta = RetryDelta.Widest(new[]
            {
                Tuple.Create(later, t0.AddHours(2)), Tuple.Create(new FarmInfo(), t0.AddHours(-1)), Tuple.Create(earlier, t0),
            });

            Assert.Equal(t0, delta.From);
            // d3 changed port, d2's counter dropped from 10 to 2, and d5 has no earlier match.
            // Each is set aside once.
            Assert.Equal((1, 1, 1), (delta.Moved, delta.Rebooted, delta.Gone));
            var s1 = delta.Servers.Single();
            // d1 and d4 are matched. Only d1 gained retries (5 to 8, total 3), and the top device
            // keeps the later spelling.
            Assert.Equal((2, 1, 3, "D1"), (s1.Devices, s1.WithRetries, s1.Total, s1.TopDevice));
            var stats = RetryStats.Compute(later.Servers[0].Devices);
            // Over retries 8, 2, 7, 3 and 150: five devices, sum 170, maximum 150, and only 150
            // over the threshold. Sorted as 2, 3, 7, 8, 150, the median is 7.
            Assert.Equal((5, 170, 150, 1), (stats.Devices, stats.TotalRetries, stats.Max, stats.OverThreshold));
            Assert.Equal(7, stats.Median);
        }

        [Fact]
        public void OneServerWithThreeTimesTheOthersRetrySharesIsElevated()
        {
            var earlier = new List<(string, string, int, int)>();
            var later = new List<(string, string, int, int)>();
            // Each server has 20 devices. a and b have one device gaining 4 retries, c has ten, so
            // their shares are 5 % against 50 %.
            foreach (var (server, retrying) in new[] { ("a", 1), ("b", 1), ("c", 10) })
                for (int i = 0; i < 20; i++)
                {
                    earlier.Add((server, server + i, 1, 0));
                    later.Add((server, server + i, 1, i < retrying ? 4 : 0));
                }

            // Between takes both times directly, so the extreme values impose no time window.
            var delta = RetryDelta.Between(Snapshot(earlier.ToArray()), DateTimeOffset.MinValue, Snapshot(later.ToArray()), DateTimeOffset.MaxValue);

            Assert.Equal(new[] { "c" }, delta.Elevated.Select(s => s.Server));
        }

        [Fact]
        public void SpreadAndBusiestOverTheServersThatStream()
        {
            // pvs01.lab streams 1 image, pvs02 2, pvs03 4. pvs04 reports status "0".
            var farm = Farm(Server("pvs01.lab", deviceCount: 3, disks: new[] { "a" }), Server("pvs02", deviceCount: 9, disks: new[] { "a", "b" }),
                Server("pvs03", deviceCount: 4, disks: new[] { "a", "b", "c", "d" }), Server("pvs04", status: "0", disks: new[] { "a" }));

            var spread = farm.StreamedVDiskSpread(1);

            // pvs04 is not counted, and server names are reported without their suffix.
            Assert.Equal((1, 4, "pvs01", "pvs03", true), (spread.Min, spread.Max, spread.Fewest, spread.Most, spread.Imbalanced));
            // pvs02 carries the most devices, 9.
            Assert.Equal("pvs02", farm.Busiest.Name);
            // Without pvs03 the streaming servers carry 1 and 2 images, and the spread call
            // returns null.
            farm.Servers.RemoveAt(2);
            Assert.Null(farm.StreamedVDiskSpread(1));
        }
    }
}
