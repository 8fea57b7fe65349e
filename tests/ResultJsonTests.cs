/*
 * Round-trips a run with two server results and a farm through ResultJson.Serialize and
 * Deserialize. It checks that an older readable schema loads as partial and that other input is
 * refused with a reason. Server fills fields whose values exercise the encoding: a time with an
 * offset, a ulong beyond 32 bits, a TimeSpan, a caption with quotes, a UNC store with a note, and
 * per-sample store figures.
 */
using System;
using System.Linq;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;
using PvsRamHealthCheck.Core.Report;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    public class ResultJsonTests
    {
        /// <summary>
        /// DateTimeOffset equality compares instants, so the asserts on StartedAt and timestamps
        /// check the moment rather than the offset.
        /// </summary>
        private static readonly DateTimeOffset Start = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.FromHours(1));

        private static ServerResult Server(string name)
        {
            // MeanAvailableBytes is above the uint range and has to come back as the same 64-bit
            // value.
            var r = new ServerResult
            {
                ComputerName = name, StartedAt = Start, FinishedAt = Start.AddMinutes(15), PlannedSamples = 2,
                TotalPhysicalMemory = 68719476736UL, MeanAvailableBytes = 12345678901UL, Uptime = TimeSpan.FromHours(50),
                OsCaption = "Server \"2022\"", PvsStreamServiceRunning = true, NetworkAdapter = "eth0",
            };
            // The path starts with two backslashes. Kind is not set here, yet it reads Unc after
            // loading.
            r.Stores.Add(new StoreResult { Spec = new StoreSpec(@"\\nas\store", "Store", 4), MeanReadBytesPerSec = 1.5e6, DiskIndex = 1 });
            r.Notes.Add(new Note(NoteCode.StoreReadsHigh, @"\\nas\store", "1.2", "3.4"));
            for (int i = 0; i < 2; i++)
            {
                var s = new Sample { Timestamp = Start.AddSeconds(15 * i), IntervalSeconds = 15, AvailableBytes = 1000UL + (ulong)i, PagesInputPerSec = 2.5 };
                // AvgSecPerRead is left unset, so the load has to keep it null.
                s.Stores[@"\\nas\store"] = new StoreSample { ReadBytesPerSec = 42.25, ReadsPerSec = 3 };
                r.Samples.Add(s);
            }
            return r;
        }

        [Fact]
        public void SavedRunOpensWithTheSameFiguresAndFarm()
        {
            var run = new MeasurementRun { StartedAt = Start, FinishedAt = Start.AddMinutes(15), Options = new MeasurementOptions() };
            run.Results.Add(Server("pvs01"));
            run.Results.Add(Server("pvs02"));
            var farm = new FarmInfo { Name = "Farm", DeviceWaitMs = 120 };
            var fs = new FarmServer { Name = "pvs01", FirstPort = 6890, LastPort = 6909, ThreadsPerPort = 8 };
            fs.PortLoad[6890] = 3;
            fs.Devices.Add(new FarmDevice { Name = "dev1", Port = 6890, Retries = 7, Disk = "win10" });
            farm.Servers.Add(fs);
            var store = new FarmStore { Name = "Store", DefaultPath = @"\\nas\store" };
            store.Servers.Add("pvs01");
            store.ServerPaths["pvs01"] = @"D:\store";
            store.Disks.Add(new FarmDisk { Name = "win10", WriteCacheType = 9, ActiveDevices = 1 });
            farm.Stores.Add(store);

            // "1.0" is the tool version written with the run and read back as ToolVersion.
            var loaded = ResultJson.Deserialize(ResultJson.Serialize(run, "1.0", farm));

            Assert.False(loaded.Partial);
            Assert.Equal("1.0", loaded.ToolVersion);
            Assert.Equal(run.StartedAt, loaded.Run.StartedAt);
            Assert.Equal(new[] { "pvs01", "pvs02" }, loaded.Run.Results.Select(r => r.ComputerName));
            var back = loaded.Run.Results[1];
            Assert.Equal("Server \"2022\"", back.OsCaption);
            Assert.Equal(68719476736UL, back.TotalPhysicalMemory);
            Assert.Equal(12345678901UL, back.MeanAvailableBytes);
            Assert.Equal(TimeSpan.FromHours(50), back.Uptime);
            Assert.True(back.PvsStreamServiceRunning);
            Assert.Equal(1.5e6, back.Stores.Single().MeanReadBytesPerSec);
            Assert.Equal(StoreKind.Unc, back.Stores.Single().Spec.Kind);
            Assert.Equal(new[] { @"\\nas\store", "1.2", "3.4" }, back.Notes.Single().Args);
            Assert.Equal(Start.AddSeconds(15), back.Samples[1].Timestamp);
            Assert.Equal(1001UL, back.Samples[1].AvailableBytes);
            Assert.Equal(42.25, back.Samples[1].Stores[@"\\nas\store"].ReadBytesPerSec);
            // An unset nullable comes back null, not 0.
            Assert.Null(back.Samples[1].Stores[@"\\nas\store"].AvgSecPerRead);

            var f = loaded.Farm;
            Assert.Equal(120, f.DeviceWaitMs);
            Assert.Equal(3, f.Servers.Single().PortLoad[6890]);
            Assert.Equal(7, f.Servers.Single().Devices.Single().Retries);
            Assert.Equal(@"D:\store", f.Stores.Single().ServerPaths["pvs01"]);
            Assert.Equal(9, f.Stores.Single().Disks.Single().WriteCacheType);
        }

        [Fact]
        public void OlderReadableSchemaLoadsAsPartial()
        {
            // Schema 2 with just a server name still loads, flagged Partial, with no farm and
            // missing figures as null.
            var loaded = ResultJson.Deserialize("{\"tool\":\"PVS RAM Health Check\",\"schemaVersion\":2,\"servers\":[{\"name\":\"pvs01\"}]}");

            Assert.True(loaded.Partial);
            Assert.Null(loaded.Farm);
            Assert.Null(loaded.Run.Results.Single().MeanAvailableBytes);
        }

        /// <summary>
        /// The cases are text that is not JSON, JSON from another tool, a top-level array, and
        /// schema 1. Only the schema case reports the schema it found; the others give 0.
        /// </summary>
        [Theory]
        [InlineData("not json {", ResultJson.ReadFailure.NotJson, 0)]
        [InlineData("{\"tool\":\"other\",\"schemaVersion\":3}", ResultJson.ReadFailure.NotAMeasurement, 0)]
        [InlineData("[1,2]", ResultJson.ReadFailure.NotAMeasurement, 0)]
        [InlineData("{\"tool\":\"PVS RAM Health Check\",\"schemaVersion\":1}", ResultJson.ReadFailure.SchemaTooOld, 1)]
        public void RefusesWhatIsNotAReadableMeasurement(string text, ResultJson.ReadFailure reason, int schema)
        {
            // Deserialize throws instead of returning a partial result for these inputs.
            var ex = Assert.Throws<ResultJson.ReadException>(() => ResultJson.Deserialize(text));
            Assert.Equal(reason, ex.Reason);
            Assert.Equal(schema, ex.FoundSchema);
        }
    }
}
