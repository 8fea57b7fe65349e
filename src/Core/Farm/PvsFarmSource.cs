/*
 * Reads a Provisioning Services farm by running a generated PowerShell script in a child
 * powershell.exe and turning its pipe-delimited output into a FarmInfo. BuildScript puts cleaned
 * candidate host names into a fixed script head, which connects through the default connection or
 * by trying each candidate on port 54321. It then appends a body that prints FARM, SERVER, STORE,
 * STORESERVER, DISK, CONN, DEVICE and TIMING lines. RunScriptAsync feeds the script through stdin
 * and collects exit code, stdout and stderr under a timeout. LoadAsync turns a failed connection
 * or an empty result into exceptions before handing the text to Parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PvsRamHealthCheck.Core.Farm
{
    /// <summary>
    /// The one place that knows how to ask the PVS farm — servers, stores, disks and active devices,
    /// read through the Citrix.PVS.Snapin in a PowerShell child process and parsed from
    /// pipe-delimited lines.
    /// </summary>
    public sealed class PvsFarmSource
    {
        /// <summary>
        /// Used by LoadAsync for the whole farm script; the availability probe uses its own 30
        /// second limit instead.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(90);

        /// <summary>No PVS server could be reached, neither by default nor by any candidate.</summary>
        public sealed class NoConnectionException : InvalidOperationException
        {
            /// <summary>
            /// Derives from InvalidOperationException, so a caller that also catches
            /// InvalidOperationException must put the catch for this type first to tell the two
            /// failures apart.
            /// </summary>
            public NoConnectionException(string message) : base(message) { }
        }

        /// <summary>
        /// Only checks that the snap-in is registered on this machine; it never contacts a PVS
        /// server.
        /// </summary>
        public static async Task<bool> IsAvailableAsync(CancellationToken ct = default)
        {
            try
            {
                // Any exception, including a timeout or a process that cannot start, ends in the
                // catch below and reports the snap-in as unavailable.
                var (code, output, _) = await RunScriptAsync(
                    "$s = Get-PSSnapin -Registered -Name Citrix.PVS.Snapin -ErrorAction SilentlyContinue\n" +
                    "if ($s) { 'AVAILABLE' }", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                // Both conditions are needed: the script prints AVAILABLE only when Get-PSSnapin
                // found the registration, and a non-zero exit means the run itself failed.
                return code == 0 && output.Contains("AVAILABLE");
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects the farm even without SOAP history — this is the PVS console path,
        /// so we can reach PVS servers that are not in our history.
        /// Each candidate name is set as the connection target before Get-PvsServer: one unreachable
        /// server in history must not exhaust the list or cost the full timeout.
        /// </summary>
        public static async Task<FarmInfo> LoadAsync(IEnumerable<string> candidateServers = null,
                                                    CancellationToken ct = default)
        {
            // The script, not this method, walks the candidate list, so a single child process
            // covers the default connection and every fallback.
            var (code, output, errors) = await RunScriptAsync(
                    BuildScript(candidateServers), DefaultTimeout, ct).ConfigureAwait(false);
            // Checked before the exit code because the script prints this marker and then exits
            // with 3; testing the code first would report it as a generic failure.
            if (output.Contains("ERROR|NoConnection"))
                throw new NoConnectionException(FirstLine(errors) ?? "No PVS SOAP connection (port 54321)");
            // A zero exit with no SERVER line is also a failure, since nothing downstream can work
            // without at least one server. The message falls back from stderr to stdout to a text
            // naming the exit code.
            if (code != 0 || !output.Contains("SERVER|"))
                throw new InvalidOperationException(FirstLine(errors) ?? FirstLine(output)
                    ?? $"PVS PowerShell returned no servers (exit {code})");
            return Parse(output);
        }

        //  A hostname goes into a single quoted literal; this is the whole input-validation surface
        //  for this script (pipe-free, whitelist only).
        internal static string SanitizeHost(string name)
        {
            // Null, empty or all-whitespace names are dropped rather than rejected, so BuildScript
            // simply skips them.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Only letters, digits, dot, hyphen and underscore pass, so no quote, pipe or space
            // can reach the single-quoted literal. For example, " pvs01.corp.local " becomes
            // "pvs01.corp.local", while "pvs01;x" becomes null.
            return name.Trim().All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_')
                ? name.Trim() : null;
        }

        /// <summary>
        /// Produces the complete script text; it is internal so the splicing can be exercised
        /// without starting PowerShell.
        /// </summary>
        internal static string BuildScript(IEnumerable<string> candidateServers)
        {
            // Duplicates are removed ignoring case after cleaning, keeping the first spelling:
            // "PVS01", "pvs01" and "bad name" reduce to the single entry PVS01.
            var list = (candidateServers ?? Enumerable.Empty<string>())
                .Select(SanitizeHost).Where(h => h != null)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty list becomes the empty array @(), so the candidate loop in the script runs
            // zero times and only the default connection is tried. The example above gives
            // @('PVS01').
            var literal = list.Count == 0 ? "@()"
                : "@(" + string.Join(",", list.Select(h => "'" + h + "'").ToArray()) + ")";
            // The placeholder appears once in ScriptHead, and the body follows it directly, so the
            // variables the head sets ($servers, $pvsConnected) are in scope for the body.
            return ScriptHead.Replace("__CANDIDATES__", literal) + ScriptBody;
        }

        /// <summary>
        /// Stops on the first error except inside try blocks. The default connection is tried
        /// first, and candidates are tried only when it throws or returns no servers. The first
        /// candidate that yields servers is recorded and announced with a CONNECTED line, which
        /// Parse ignores. If nothing connects, the script prints ERROR|NoConnection and exits with
        /// 3.
        /// </summary>
        private const string ScriptHead =
@"$ErrorActionPreference = 'Stop'
Add-PSSnapin Citrix.PVS.Snapin
$candidates = __CANDIDATES__
$servers = $null
$pvsConnected = ''
try { $servers = @(Get-PvsServer) } catch {}
if (-not $servers) {
  foreach ($c in $candidates) {
    try { $null = Set-PvsConnection -Server $c -Port 54321; $servers = @(Get-PvsServer); $pvsConnected = $c; ""CONNECTED|$c""; break } catch { $servers = $null }
  }
}
if (-not $servers) { 'ERROR|NoConnection'; exit 3 }
";

        //  Get-PvsDeviceInfo is started early in its own runspace and awaited last; if that fails
        //  or returns nothing it is fetched again in sequence. The output is pipe-delimited lines
        //  that Parse() reads.
        private const string ScriptBody =
@"$swFarm = [Diagnostics.Stopwatch]::StartNew()
$devMode = 'sequential'
$devsAsync = $null; $devsPs = $null; $devsRs = $null
if (-not $PvsRhcNoParallel) {
  try {
    $devsRs = [runspacefactory]::CreateRunspace()
    $devsRs.Open()
    $devsRs.SessionStateProxy.SetVariable('conn', $pvsConnected)
    $devsPs = [powershell]::Create()
    $devsPs.Runspace = $devsRs
    $null = $devsPs.AddScript('$ErrorActionPreference = ''Stop''; Add-PSSnapin Citrix.PVS.Snapin; if ($conn) { try { $null = Set-PvsConnection -Server $conn -Port 54321 } catch {} }; $null = Get-PvsStore; Get-PvsDeviceInfo')
    $devsAsync = $devsPs.BeginInvoke()
    $devMode = 'parallel'
  } catch { $devsAsync = $null; $devMode = 'sequential' }
}
$farmName = ''
try { $farmName = (Get-PvsFarm).FarmName } catch {}
if ($farmName) { ""FARM|$farmName"" }
foreach ($s in $servers) {
  $dc = ''; $stat = ''
  try {
    $ss = Get-PvsServerStatus -ServerName $s.ServerName
    $dc = $ss.DeviceCount
    if ($ss.PSObject.Properties['Status']) { $stat = [string]$ss.Status }
  } catch {}
  $fqdn = ''; try { $fqdn = $s.ServerFqdn } catch {}
  ""SERVER|$($s.ServerName)|$fqdn|$($s.FirstPort)|$($s.LastPort)|$($s.ThreadsPerPort)|$dc|$($s.SiteName)|$stat""
}
$locators = @(); try { $locators = @(Get-PvsDiskLocator) } catch {}
$storeList = @(); try { $storeList = @(Get-PvsStore) } catch {}
foreach ($st in $storeList) {
  $count = @($locators | Where-Object { $_.StoreName -eq $st.StoreName }).Count
  ""STORE|$($st.StoreName)|$($st.Path)||$count""
  $stServers = @(); try { $stServers = @(Get-PvsServer -StoreName $st.StoreName) } catch {}
  foreach ($srv in $stServers) { ""STORESERVER|$($st.StoreName)|$($srv.ServerName)"" }
  $probe = $servers
  if ($stServers.Count -gt 0) { $probe = $stServers }
  foreach ($s in $probe) {
    try { $ss = Get-PvsServerStore -ServerName $s.ServerName -StoreName $st.StoreName; if ($ss.Path) { ""STORE|$($st.StoreName)|$($ss.Path)|$($s.ServerName)|$count"" } } catch {}
  }
}
$diskInfo = @{}
$diskSize = @{}
$bulk = $null
try { $bulk = @(Get-PvsDiskInfo) } catch { $bulk = $null }
if (-not $bulk -or $bulk.Count -eq 0) {
  $bulk = @()
  foreach ($st in $storeList) { try { $bulk += @(Get-PvsDiskInfo -StoreName $st.StoreName) } catch {} }
}
foreach ($b in $bulk) { try { if ($b.PSObject.Properties['DiskLocatorId']) { $diskInfo[[string]$b.DiskLocatorId] = $b.WriteCacheType; $diskSize[[string]$b.DiskLocatorId] = $b.WriteCacheSize } } catch {} }
$devs = @()
$swWait = [Diagnostics.Stopwatch]::StartNew()
if ($devsAsync) {
  try { $devs = @($devsPs.EndInvoke($devsAsync)) } catch { $devs = @() }
  try { $devsPs.Dispose() } catch {}
  try { $devsRs.Close(); $devsRs.Dispose() } catch {}
}
if ($devs.Count -eq 0) {
  if ($devMode -eq 'parallel') { $devMode = 'fallback' }
  try { $devs = @(Get-PvsDeviceInfo) } catch { $devs = @() }
}
$swWait.Stop()
$actById = @{}; $actByName = @{}
foreach ($d in $devs) {
  if (-not $d.Active) { continue }
  if ($d.PSObject.Properties['DiskLocatorId']) { $k = [string]$d.DiskLocatorId; if ($k) { $actById[$k] = 1 + $actById[$k] } }
  if ($d.PSObject.Properties['DiskLocatorName']) {
    $n = [string]$d.DiskLocatorName
    if ($n) {
      $actByName[$n] = 1 + $actByName[$n]
      $leaf = $n.Substring($n.LastIndexOf('\') + 1)
      if ($leaf -ne $n) { $actByName[$leaf] = 1 + $actByName[$leaf] }
    }
  }
}
foreach ($dl in $locators) {
  $id = [string]$dl.DiskLocatorId
  $wct = ''
  $wcs = ''
  if ($diskInfo.ContainsKey($id)) { $wct = $diskInfo[$id]; $wcs = $diskSize[$id] }
  else { try { $di = Get-PvsDiskInfo -DiskLocatorId $dl.DiskLocatorId; $wct = $di.WriteCacheType; $wcs = $di.WriteCacheSize } catch {} }
  $act = $actById[$id]
  if (-not $act) { $act = $actByName[[string]$dl.Name] }
  if (-not $act) { $act = 0 }
  ""DISK|$($dl.StoreName)|$($dl.Name)|$wct|$act|$wcs""
}
$conn = @{}
foreach ($d in $devs) {
  if (-not $d.Active) { continue }
  $key = ""$($d.ServerName)|$($d.ServerPortConnection)""
  $conn[$key] = 1 + $conn[$key]
}
foreach ($k in $conn.Keys) { ""CONN|$k|$($conn[$k])"" }
foreach ($d in $devs) {
  try {
    if (-not $d.Active) { continue }
    $r = ''
    if ($d.Status) { $r = ($d.Status -split ',')[0] }
    if ($r -match '^\d+$') { ""DEVICE|$($d.ServerName)|$($d.ServerPortConnection)|$r|$($d.DeviceName)|$($d.DiskLocatorName)"" }
  } catch {}
}
$swFarm.Stop()
""TIMING|$devMode|$([int]$swWait.Elapsed.TotalMilliseconds)|$([int]$swFarm.Elapsed.TotalMilliseconds)""
";

        //  ----  parsing  ----

        public static FarmInfo Parse(string output)
        {
            // Public so that captured script output can be parsed without a farm; nothing here
            // touches PowerShell.
            var farm = new FarmInfo();
            // Keyed case-insensitively so that STORE, DISK and STORESERVER lines naming the same
            // store in different case land on one FarmStore.
            var storesByName = new Dictionary<string, FarmStore>(StringComparer.OrdinalIgnoreCase);

            // Splitting on both CR and LF and dropping empty entries means CRLF output yields no
            // blank records. Tags without a case here, such as CONNECTED or ERROR, fall through
            // the switch and are ignored.
            foreach (var raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split always returns at least one element, so f[0] is safe even for a line
                // without a pipe.
                var f = raw.Split('|');
                switch (f[0])
                {
                    case "FARM":
                        if (f.Length >= 2) farm.Name = f[1];
                        break;
                    case "SERVER":
                        // The script writes nine fields, but seven are enough here; site and
                        // status default to empty strings when missing.
                        if (f.Length >= 7)
                        {
                            // An empty device count stays null rather than 0, which keeps
                            // "unknown" apart from "no devices". Non-numeric ports and thread
                            // counts become 0 through Int.
                            farm.Servers.Add(new FarmServer
                            {
                                Name = f[1], Fqdn = f[2],
                                FirstPort = Int(f[3]), LastPort = Int(f[4]), ThreadsPerPort = Int(f[5]),
                                DeviceCount = f[6].Length > 0 ? (int?)Int(f[6]) : null,
                                Site = f.Length > 7 ? f[7] : "",
                                StatusRaw = f.Length > 8 ? f[8] : ""
                            });
                        }
                        break;
                    case "STORE":
                        // The script writes one line per store with an empty server field (the
                        // default path), then one per server that reports its own path. All of
                        // them carry the same locator count.
                        if (f.Length >= 5)
                        {
                            FarmStore store;
                            // The same get-or-create step appears under DISK and STORESERVER, so
                            // these three line types can arrive in any order without duplicating a
                            // store.
                            if (!storesByName.TryGetValue(f[1], out store))
                            {
                                store = new FarmStore { Name = f[1] };
                                storesByName[f[1]] = store;
                                farm.Stores.Add(store);
                            }
                            // An empty count field leaves the earlier value in place instead of
                            // resetting it to 0.
                            if (f[4].Length > 0) store.VDiskCount = Int(f[4]);
                            // For example, STORE|Store1|D:\vd||12 sets the default path, while
                            // STORE|Store1|E:\vd|PVS02|12 adds E:\vd under the key PVS02.
                            if (f[3].Length == 0) store.DefaultPath = f[2]; else store.ServerPaths[f[3]] = f[2];
                        }
                        break;
                    case "DISK":
                        // The write-cache size is optional: five fields are enough. Any field that
                        // is empty or non-numeric becomes null rather than 0.
                        if (f.Length >= 5)
                        {
                            FarmStore store;
                            if (!storesByName.TryGetValue(f[1], out store))
                            {
                                store = new FarmStore { Name = f[1] };
                                storesByName[f[1]] = store;
                                farm.Stores.Add(store);
                            }
                            // Disks are appended without de-duplication, so the same disk line
                            // read twice would produce two entries.
                            store.Disks.Add(new FarmDisk
                            {
                                Name = f[2],
                                WriteCacheType = int.TryParse(f[3], out int wct) ? (int?)wct : null,
                                ActiveDevices = int.TryParse(f[4], out int a) ? (int?)a : null,
                                WriteCacheSizeMb = f.Length >= 6 && int.TryParse(f[5], out int ws) ? (int?)ws : null
                            });
                        }
                        break;
                    case "CONN":
                        //  matched on the first segment too — some versions return the short name.
                        if (f.Length >= 4)
                        {
                            // A CONN line is CONN|server|port|count, because the script's key
                            // already holds "server|port". Matching also compares the part before
                            // the first dot, so "pvs01.corp.local" finds a server listed as
                            // "PVS01".
                            var s = farm.Servers.FirstOrDefault(x => string.Equals(x.Name, f[1], StringComparison.OrdinalIgnoreCase)
                                || string.Equals(x.Name?.Split('.')[0], f[1].Split('.')[0], StringComparison.OrdinalIgnoreCase));
                            // Lines for servers not yet parsed are dropped, so this relies on the
                            // script writing every SERVER line before any CONN line. A repeated
                            // port overwrites the earlier count.
                            if (s != null && int.TryParse(f[2], out int port) && int.TryParse(f[3], out int c)) s.PortLoad[port] = c;
                        }
                        break;
                    case "DEVICE":
                        //  DEVICE|{server}|{port}|{retries}|{device}|{disk}
                        if (f.Length >= 4)
                        {
                            // The lookup is the same as for CONN and depends on the same ordering.
                            var s = farm.Servers.FirstOrDefault(x => string.Equals(x.Name, f[1], StringComparison.OrdinalIgnoreCase)
                                || string.Equals(x.Name?.Split('.')[0], f[1].Split('.')[0], StringComparison.OrdinalIgnoreCase));
                            // A line whose retry field is not a number is skipped entirely; the
                            // script itself only writes lines whose first status segment is all
                            // digits.
                            if (s != null && int.TryParse(f[3], out int r))
                            {
                                int port;
                                // A port that does not parse is left at 0 instead of dropping the
                                // device.
                                int.TryParse(f[2], out port);
                                // Negative retry counts, possible only in hand-made input, are
                                // clamped to 0; a missing device or disk name becomes an empty
                                // string.
                                s.Devices.Add(new FarmDevice { Name = f.Length > 4 ? f[4] : "", Port = port, Retries = r < 0 ? 0 : r,
                                    Disk = f.Length > 5 ? f[5] : "" });
                            }
                        }
                        break;
                    case "TIMING":
                        //  TIMING|sequential,parallel,fallback|device-fetch-ms|total-ms
                        if (f.Length >= 4) { farm.DeviceFetchMode = f[1]; farm.DeviceWaitMs = Int(f[2]); farm.LoadMs = Int(f[3]); }
                        break;
                    case "STORESERVER":
                        // The server named here is recorded only as a string and is not checked
                        // against the parsed servers.
                        if (f.Length >= 3)
                        {
                            FarmStore store;
                            if (!storesByName.TryGetValue(f[1], out store))
                            {
                                store = new FarmStore { Name = f[1] };
                                storesByName[f[1]] = store;
                                farm.Stores.Add(store);
                            }
                            store.Servers.Add(f[2]);
                        }
                        break;
                }
            }
            return farm;
        }

        /// <summary>
        /// Maps an empty or malformed field to 0, so callers cannot tell "0" from "missing"; this
        /// is why DeviceCount checks for emptiness before calling it.
        /// </summary>
        private static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

        /// <summary>
        /// Returns the first line split out by CR or LF, trimmed, or null. If that first line holds
        /// only whitespace, the result is null even when later lines have text.
        /// </summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var line = s.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            return line.Length > 0 ? line : null;
        }

        private static async Task<(int ExitCode, string Output, string Errors)> RunScriptAsync(
            string script, TimeSpan timeout, CancellationToken ct)
        {
            // Reading the script from stdin (-Command -) keeps it off the command line.
            // Redirecting all three streams requires UseShellExecute to be false.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -OutputFormat Text -Command -",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using (var p = Process.Start(psi))
            {
                // UTF-8 without a BOM, so no stray bytes precede the first command. Disposing the
                // writer closes stdin, which lets PowerShell run to the end of input. PowerShell is
                // told to write UTF-8 too, as its output is read back as UTF-8.
                using (var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    w.Write("\n[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n");
                    w.Write(script);
                    // Reached only when the script did not exit itself. It ends the process with
                    // the last native exit code, so the exit code from the earlier exit 3 survives
                    // unchanged.
                    w.Write("\nexit $LASTEXITCODE\n");
                }
                // Both streams are read while the process runs, so neither pipe can fill up and
                // stall the child before it exits.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                var stderrTask = p.StandardError.ReadToEndAsync();

                // The blocking wait runs on a pool thread with the given timeout in milliseconds.
                // The token is passed to Task.Run, not to WaitForExit.
                bool exited = await Task.Run(() => p.WaitForExit((int)timeout.TotalMilliseconds), ct)
                    .ConfigureAwait(false);
                if (!exited)
                {
                    // A failed kill, for example after a last-moment exit, is ignored so that the
                    // timeout is still reported.
                    try { p.Kill(); } catch { }
                    throw new TimeoutException($"PVS PowerShell did not answer within {timeout.TotalSeconds} s");
                }
                // Safe to read here because WaitForExit returned true. The output tasks are
                // awaited after it so the full text is returned.
                var code = p.ExitCode;
                var output = await stdoutTask.ConfigureAwait(false);
                var errors = await stderrTask.ConfigureAwait(false);
                return (code, output, errors);
            }
        }
    }
}
