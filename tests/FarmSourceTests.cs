/*
 * Writes farm descriptions as pipe-separated lines to a temporary file and checks how
 * PvsFarmSource loads and parses them. The constructor puts the test output folder first on PATH
 * and points PVS_FARM_FILE at the file. Dispose restores PATH, clears the variable and deletes the
 * file. These are process-wide variables, so they rely on the assembly-level switch in
 * LocalizationTests that turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PvsRamHealthCheck.Core.Farm;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    // Through PvsFarmSource as the program calls it, with the powershell.exe stand-in on PATH.
    public class FarmSourceTests : IDisposable
    {
        private readonly string _file = Path.GetTempFileName();
        /// <summary>
        /// Captured before the constructor changes PATH, so Dispose can put it back.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public FarmSourceTests()
        {
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + _path);
            Environment.SetEnvironmentVariable("PVS_FARM_FILE", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("PVS_FARM_FILE", null);
            File.Delete(_file);
        }

        /// <summary>
        /// Both tests use these servers: pvs01 with a full name, 20 ports, 8 threads and status 1,
        /// and pvs02 with no full name, 10 ports, 4 threads and status 0.
        /// </summary>
        private const string Servers =
            "farm|Lab\n" +
            "server|pvs01|pvs01.lab.local|6890|6909|8|Site A|1\n" +
            "server|pvs02||6890|6899|4|Site B|0\n";

        [Fact]
        public async Task LoadsTheFarm()
        {
            // d3 sits on port 6891 with 0 where d1 and d2 have 1. It is missing from DeviceCount,
            // PortLoad and Devices, and it leaves win11 with 0 active devices.
            File.WriteAllText(_file, "connection|pvs01\n" + Servers +
                "store|S1|D:\\Store\nstoreserver|S1|pvs01|E:\\Store\nstoreserver|S1|pvs02\n" +
                "vdisk|S1|win10|9|4096\nvdisk|S1|win11|1|0\n" +
                "device|d1|pvs01|6890|1|2|S1\\win10\ndevice|d2|pvs01|6890|1|0|S1\\win10\ndevice|d3|pvs01|6891|0|0|S1\\win11\n");

            Assert.True(await PvsFarmSource.IsAvailableAsync());
            var farm = await PvsFarmSource.LoadAsync();

            Assert.Equal("Lab", farm.Name);
            var pvs01 = farm.Servers[0];
            Assert.Equal("pvs01.lab.local", pvs01.BestName);
            Assert.Equal(17 * 8, pvs01.Connections);
            Assert.Equal("Site A", pvs01.Site);
            Assert.Equal(ServerState.Up, pvs01.State);
            Assert.Equal(ServerState.Down, farm.Servers[1].State);
            Assert.Equal(2, pvs01.DeviceCount);
            Assert.Equal(2, pvs01.PortLoad[6890]);
            Assert.Equal(new[] { "d1:2", "d2:0" }, pvs01.Devices.Select(d => d.Name + ":" + d.Retries));
            var store = farm.Stores.Single();
            Assert.Equal(2, store.VDiskCount);
            Assert.Equal("D:\\Store", store.DefaultPath);
            // PathFor gives the path from pvs01's storeserver line. pvs02's line has none, and
            // DefaultPath comes from the store line.
            Assert.Equal("E:\\Store", store.PathFor("pvs01"));
            Assert.Equal(new[] { "pvs01", "pvs02" }, store.Servers.OrderBy(s => s));
            Assert.Equal(new int?[] { 2, 0 }, store.Disks.Select(d => d.ActiveDevices));
            Assert.Equal(9, store.Disks[0].WriteCacheType);
            Assert.Equal("sequential", farm.DeviceFetchMode);
        }

        [Fact]
        public async Task NoAnsweringServerIsNoConnection()
        {
            File.WriteAllText(_file, "connection|pvs02\n" + Servers);
            // The connection line names pvs02, which Servers marks with status 0, and "other" is
            // not in the farm. Since no candidate connects, LoadAsync throws instead of returning
            // an empty farm.
            await Assert.ThrowsAsync<PvsFarmSource.NoConnectionException>(() => PvsFarmSource.LoadAsync(new[] { "pvs02", "other" }));
        }

        [Fact]
        public async Task ACandidateAnswersWhenTheDefaultConnectionDoesNot()
        {
            File.WriteAllText(_file, Servers);
            // Without a connection line, the second candidate is accepted even in upper case.
            Assert.Equal(2, (await PvsFarmSource.LoadAsync(new[] { "pvs02", "PVS01" })).Servers.Count);
        }

        [Fact]
        public void ParseMatchesShortNamesAndSkipsShortLines()
        {
            // Parse reads upper-case record names with a different field layout. Lines with too
            // few fields ("SERVER|short|x", "DEVICE|pvs01|6891") are dropped rather than raising
            // an error.
            var farm = PvsFarmSource.Parse(
                "DISK|S1|win10|9|3\nSTORESERVER|S2|pvs01\nSERVER|pvs01.lab.local||6890|6909|8||\nSERVER|short|x\n" +
                "CONN|PVS01|6890|5\nDEVICE|pvs01|6891|-4|d1|S1\\win10\nDEVICE|pvs01|6891\nSTORE|S1|D:\\Store||2\n");

            Assert.Equal("pvs01.lab.local", farm.Servers.Single().Name);
            Assert.Null(farm.Servers[0].DeviceCount);
            // The CONN line names PVS01 and is matched to pvs01.lab.local by short name, ignoring
            // case.
            Assert.Equal(5, farm.Servers[0].PortLoad[6890]);
            // The negative retry count -4 is read as 0.
            Assert.Equal(0, farm.Servers[0].Devices.Single().Retries);
            Assert.Equal(new[] { "S1", "S2" }, farm.Stores.Select(s => s.Name));
            Assert.Equal(3, farm.Stores[0].Disks.Single().ActiveDevices);
            // The count 2 comes from the STORE line, even though only one DISK line exists for S1.
            Assert.Equal(2, farm.Stores[0].VDiskCount);
        }
    }
}
