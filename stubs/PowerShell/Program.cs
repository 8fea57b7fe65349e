// Stand-in for the farm's PowerShell host with its snap-in (powershell.exe): reads the script from
// standard input, as the program sends it, and does what the script would do against a farm. The
// farm is read from the plain description file that the environment variable PVS_FARM_FILE names
// (see sample-farm.txt for the layout). Without that file no farm is configured: the snap-in probe
// answers nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PowerShellStandIn
{
    internal static class Program
    {
        private static int Main()
        {
            string script = Console.In.ReadToEnd();
            string path = Environment.GetEnvironmentVariable("PVS_FARM_FILE");
            var farm = !string.IsNullOrEmpty(path) && File.Exists(path) ? Farm.Read(path) : null;

            // Unlike powershell.exe, this stub executes nothing in the script: it picks its answer
            // by searching the script's text. A script with neither the probe nor Get-PvsServer
            // exits with 0 and no output.
            if (script.Contains("Get-PSSnapin -Registered"))
            {
                if (farm != null) Console.WriteLine("AVAILABLE");
                return 0;
            }
            if (!script.Contains("Get-PvsServer")) return 0;
            if (farm == null)
            {
                Console.Error.WriteLine("Add-PSSnapin : No snap-ins have been registered for Windows PowerShell version 5.");
                return 1;
            }
            return Load(farm, script);
        }

        /// <summary>The farm read: the default connection first, then each candidate, as ScriptHead does.</summary>
        private static int Load(Farm farm, string script)
        {
            var watch = Stopwatch.StartNew();
            var m = Regex.Match(script, @"\$candidates = @\(([^)]*)\)");
            var candidates = m.Success ? m.Groups[1].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim('\'')) : new string[0];
            if (!farm.Answers(farm.DefaultConnection))
            {
                string answered = candidates.FirstOrDefault(farm.Answers);
                if (answered == null)
                {
                    Console.WriteLine("ERROR|NoConnection");
                    return 3;
                }
                Console.WriteLine("CONNECTED|" + answered);
            }

            var active = farm.Devices.Where(d => d.Active).ToList();
            if (farm.Name.Length > 0) Console.WriteLine("FARM|" + farm.Name);
            foreach (var s in farm.Servers)
                Console.WriteLine(string.Join("|", "SERVER", s.Name, s.Fqdn, s.FirstPort, s.LastPort, s.ThreadsPerPort,
                    active.Count(d => d.Server.Equals(s.Name, StringComparison.OrdinalIgnoreCase)), s.Site, s.Status));
            foreach (var st in farm.Stores)
            {
                int count = farm.VDisks.Count(v => v.Store.Equals(st.Name, StringComparison.OrdinalIgnoreCase));
                Console.WriteLine(string.Join("|", "STORE", st.Name, st.DefaultPath, "", count));
                foreach (var sv in st.Servers) Console.WriteLine(string.Join("|", "STORESERVER", st.Name, sv));
                var probe = st.Servers.Count > 0 ? st.Servers : farm.Servers.Select(s => s.Name).ToList();
                foreach (var sv in probe)
                    if (st.ServerPaths.TryGetValue(sv, out string p)) Console.WriteLine(string.Join("|", "STORE", st.Name, p, sv, count));
            }
            var deviceWatch = Stopwatch.StartNew();
            var byLocator = active.GroupBy(d => d.VDisk, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            deviceWatch.Stop();
            foreach (var v in farm.VDisks)
                Console.WriteLine(string.Join("|", "DISK", v.Store, v.Name, v.WriteCacheType,
                    byLocator.TryGetValue(v.Store + "\\" + v.Name, out int n) ? n : 0, v.WriteCacheSizeMb));
            foreach (var g in active.GroupBy(d => d.Server + "|" + d.Port))
                Console.WriteLine("CONN|" + g.Key + "|" + g.Count());
            foreach (var d in active)
                if (d.Retries >= 0) Console.WriteLine(string.Join("|", "DEVICE", d.Server, d.Port, d.Retries, d.Name, d.VDisk));
            Console.WriteLine(string.Join("|", "TIMING", "sequential", (int)deviceWatch.ElapsedMilliseconds, (int)watch.ElapsedMilliseconds));
            return 0;
        }
    }
}
