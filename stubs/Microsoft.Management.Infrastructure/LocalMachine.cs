// Stand-in for the Windows CIM client (Microsoft.Management.Infrastructure): this machine's live
// state, read at the moment of each query, in the shape of the WMI classes the program reads.
// Classes this machine has no counterpart for (SMB client shares, the stream process provider,
// Hyper-V dynamic memory) do not exist here.
//
// Which Linux figure stands for which Windows counter:
//   Win32_OperatingSystem       Caption = PRETTY_NAME of /etc/os-release, Version = kernel release,
//                               SystemDrive = C:, LastBootUpTime = now - /proc/uptime
//   Win32_ComputerSystem        TotalPhysicalMemory = MemTotal, NumberOfLogicalProcessors = CPU count
//   Win32_Service               one running "service" per running process name (/proc/<pid>/comm)
//   Win32_PerfRawData_PerfOS_Memory (/proc/meminfo, /proc/vmstat)
//       AvailableBytes = MemAvailable            CacheBytes = Active(file)
//       StandbyCacheNormalPriorityBytes = Inactive(file)
//       StandbyCacheReserveBytes = Buffers       StandbyCacheCoreBytes = Unevictable
//       ModifiedPageListBytes = Dirty + Writeback
//       PagesInputPersec = pgpgin / 4 (KiB read in, as 4 KiB pages; cumulative)
//   Win32_PerfRawData_PerfDisk_PhysicalDisk (/proc/diskstats, whole disks but loop and ram devices)
//       Name = "<index> C:" for the disk holding the root file system (index 0), "<index>" otherwise
//       DiskReadBytesPersec = sectors read x 512, AvgDisksecPerRead = ms spent reading in perf ticks,
//       AvgDisksecPerRead_Base = reads completed
//   Win32_PerfRawData_Tcpip_NetworkInterface (/proc/net/dev, all but lo)
//       Name = interface, BytesSentPersec = bytes transmitted
//   Win32_LogicalDiskToPartition / Win32_DiskDriveToDiskPartition: C: -> Disk #0, Partition #0 -> \\.\PHYSICALDRIVE0
// Raw counters carry Timestamp_PerfTime (Stopwatch ticks) and Frequency_PerfTime (Stopwatch frequency),
// so the program computes the rates itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Management.Infrastructure
{
    internal static class LocalMachine
    {
        private static readonly Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>> Classes =
            new Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Win32_OperatingSystem"] = OperatingSystem,
                ["Win32_ComputerSystem"] = ComputerSystem,
                ["Win32_Service"] = Services,
                ["Win32_PerfRawData_PerfOS_Memory"] = Memory,
                ["Win32_PerfRawData_PerfDisk_PhysicalDisk"] = PhysicalDisks,
                ["Win32_PerfRawData_Tcpip_NetworkInterface"] = NetworkInterfaces,
                ["Win32_LogicalDiskToPartition"] = LogicalDiskToPartition,
                ["Win32_DiskDriveToDiskPartition"] = DiskDriveToDiskPartition,
            };

        public static bool HasClass(string className) => Classes.ContainsKey(className);

        public static List<CimInstance> Query(string className) => Classes[className]().Select(p => new CimInstance(p)).ToList();

        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            string pretty = File.ReadAllLines("/etc/os-release").Where(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                .Select(l => l.Substring(12).Trim('"')).FirstOrDefault() ?? "Linux";
            double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            yield return new Dictionary<string, object>
            {
                ["Caption"] = pretty,
                ["Version"] = File.ReadAllText("/proc/sys/kernel/osrelease").Trim(),
                ["SystemDrive"] = "C:",
                ["LastBootUpTime"] = DateTime.Now.AddSeconds(-uptime),
            };
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystem()
        {
            yield return new Dictionary<string, object>
            {
                ["Name"] = Environment.MachineName,
                ["TotalPhysicalMemory"] = MemInfo()["MemTotal"],
                ["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount,
            };
        }

        private static IEnumerable<Dictionary<string, object>> Services()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!char.IsDigit(Path.GetFileName(dir)[0])) continue;
                try { names.Add(File.ReadAllText(Path.Combine(dir, "comm")).Trim()); }
                catch (IOException) { }            // the process ended meanwhile
                catch (UnauthorizedAccessException) { }
            }
            return names.Select(n => new Dictionary<string, object> { ["Name"] = n, ["DisplayName"] = n, ["State"] = "Running" });
        }

        private static IEnumerable<Dictionary<string, object>> Memory()
        {
            var mem = MemInfo();
            var vm = File.ReadAllLines("/proc/vmstat").Select(l => l.Split(' '))
                .ToDictionary(p => p[0], p => ulong.Parse(p[1], CultureInfo.InvariantCulture));
            var row = Counters();
            row["AvailableBytes"] = mem["MemAvailable"];
            row["CacheBytes"] = mem["Active(file)"];
            row["StandbyCacheNormalPriorityBytes"] = mem["Inactive(file)"];
            row["StandbyCacheReserveBytes"] = mem["Buffers"];
            row["StandbyCacheCoreBytes"] = mem["Unevictable"];
            row["ModifiedPageListBytes"] = mem["Dirty"] + mem["Writeback"];
            row["PagesInputPersec"] = vm["pgpgin"] / 4;
            yield return row;
        }

        private static IEnumerable<Dictionary<string, object>> PhysicalDisks()
        {
            var stats = File.ReadAllLines("/proc/diskstats").Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(f => f[2], f => f);
            var disks = WholeDisks();
            for (int i = 0; i < disks.Count; i++)
            {
                if (!stats.TryGetValue(disks[i], out var f)) continue;
                var row = Counters();
                row["Name"] = i == 0 ? "0 C:" : i.ToString(CultureInfo.InvariantCulture);
                row["DiskReadBytesPersec"] = ulong.Parse(f[5], CultureInfo.InvariantCulture) * 512;
                row["AvgDisksecPerRead"] = ulong.Parse(f[6], CultureInfo.InvariantCulture) * (ulong)Stopwatch.Frequency / 1000;
                row["AvgDisksecPerRead_Base"] = ulong.Parse(f[3], CultureInfo.InvariantCulture);
                yield return row;
            }
        }

        private static IEnumerable<Dictionary<string, object>> NetworkInterfaces()
        {
            foreach (string line in File.ReadAllLines("/proc/net/dev").Skip(2))
            {
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim();
                if (name == "lo") continue;
                var f = line.Substring(colon + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var row = Counters();
                row["Name"] = name;
                row["BytesSentPersec"] = ulong.Parse(f[8], CultureInfo.InvariantCulture);
                yield return row;
            }
        }

        private static IEnumerable<Dictionary<string, object>> LogicalDiskToPartition()
        {
            yield return Association("Disk #0, Partition #0", "C:");
        }

        private static IEnumerable<Dictionary<string, object>> DiskDriveToDiskPartition() =>
            WholeDisks().Select((d, i) => Association(@"\\.\PHYSICALDRIVE" + i, "Disk #" + i + ", Partition #0"));

        private static Dictionary<string, object> Association(string antecedent, string dependent) => new Dictionary<string, object>
        {
            ["Antecedent"] = new CimInstance(new Dictionary<string, object> { ["DeviceID"] = antecedent }),
            ["Dependent"] = new CimInstance(new Dictionary<string, object> { ["DeviceID"] = dependent }),
        };

        /// <summary>The whole disks, the one holding the root file system first.</summary>
        private static List<string> WholeDisks()
        {
            var disks = Directory.GetDirectories("/sys/block").Select(Path.GetFileName)
                .Where(d => !d.StartsWith("loop", StringComparison.Ordinal) && !d.StartsWith("ram", StringComparison.Ordinal))
                .OrderBy(d => d, StringComparer.Ordinal).ToList();
            string source = File.ReadAllLines("/proc/self/mountinfo").Select(l => l.Split(' '))
                .Where(f => f[4] == "/").Select(f => f[Array.IndexOf(f, "-") + 2]).LastOrDefault() ?? "";
            string root = disks.FirstOrDefault(d => source.StartsWith("/dev/" + d, StringComparison.Ordinal));
            if (root != null) { disks.Remove(root); disks.Insert(0, root); }
            return disks;
        }

        private static Dictionary<string, object> Counters() => new Dictionary<string, object>
        {
            ["Timestamp_PerfTime"] = (ulong)Stopwatch.GetTimestamp(),
            ["Frequency_PerfTime"] = (ulong)Stopwatch.Frequency,
        };

        /// <summary>/proc/meminfo in bytes.</summary>
        private static Dictionary<string, ulong> MemInfo() => File.ReadAllLines("/proc/meminfo")
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(f => f[0].TrimEnd(':'), f => ulong.Parse(f[1], CultureInfo.InvariantCulture) * (f.Length > 2 ? 1024UL : 1UL));
    }
}
