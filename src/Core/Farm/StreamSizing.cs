/*
 * Checks a farm's stream-socket settings and returns StreamFinding records, each holding a code,
 * arguments formatted with the invariant culture and a critical flag. Evaluate works only on
 * servers with connections, narrowed to those not Down and not listed as unreachable unless that
 * leaves none. It first runs per-server checks of threads against cores, slot usage and the
 * busiest port. Farm-wide checks of failover headroom and device imbalance follow, and last come
 * per-site comparisons of port ranges and thread counts against a strict majority. A null farm, or
 * one with no connections, gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PvsRamHealthCheck.Core.Farm {
    /// <summary>
    /// Stream-socket sizing &amp; consistency rules:
    ///   streams (<c>connections</c>) = StreamingPorts &times; ThreadsPerPort.
    /// </summary>
    public static class StreamSizing {
        /// <summary>
        /// A failover load of at least 80% of the smallest connection count is reported as tight.
        /// </summary>
        public const double TightRatio     = 0.8;
        /// <summary>
        /// A uniform farm is imbalanced when its highest device count exceeds the lowest by more
        /// than 1.3 times.
        /// </summary>
        public const double ImbalanceRatio = 1.3;
        /// <summary>
        /// A site needs at least three servers before its majority setting is compared against.
        /// </summary>
        public const int    MinServersForMajority = 3;

        public static List<StreamFinding> Evaluate(FarmInfo farm,
            IReadOnlyDictionary<string,int> cpusByServer = null,
            IEnumerable<string> unreachableServers = null)
        {
            var findings = new List<StreamFinding>();
            if (farm == null) return findings;
            // Servers with zero connections are left out of every check below.
            var active = farm.Servers.Where(s => s.Connections > 0).ToList();
            if (active.Count == 0) return findings;

            // A server that does not answer contributes nothing — folding it in would dilute the
            // average and fan a verdict the farm does not actually have.
            var dead = new HashSet<string>(unreachableServers ?? Enumerable.Empty<string>(),
                                           StringComparer.OrdinalIgnoreCase);
            var live = active.Where(x => x.State != ServerState.Down && !IsUnreachable(dead, x)).ToList();
            // If every active server is down or unreachable, the checks fall back to all active
            // servers instead of returning nothing.
            var scope = live.Count > 0 ? live : active;

            // Undersized: fewer threads per port than the server has cores.
            foreach (var s in scope) {
                // A server with no known positive core count skips this check. Example: 8 cores
                // with 4 threads on 5 ports reports 5×8 = 40 as the sized stream count.
                int cores = Lookup(cpusByServer, s);
                if (cores > 0 && s.ThreadsPerPort < cores)
                    findings.Add(new StreamFinding { Code = StreamFindingCode.ThreadsBelowCpus,
                        Args = new[] { s.Name, S(s.ThreadsPerPort), S(cores), S(s.Connections), S(s.StreamingPorts * cores) } });
            }

            foreach (var s in scope) {
                var u = SlotUsage.Of(s, 0);
                if (u.Devices > 0 && !u.WithinReference)
                    findings.Add(new StreamFinding { Code = StreamFindingCode.SlotsOverReference,
                        Args = new[] { s.Name, S(u.Slots), S(u.Devices), S(Percent(u.Ratio)), S(u.StreamingPorts), S(u.ThreadsPerPort) },
                        Critical = true });
            }

            foreach (var s in scope.Where(x => x.PortLoad.Count > 0 && x.ThreadsPerPort > 0)) {
                // Break ties by lowest port number so the finding is deterministic.
                var busiest = s.PortLoad.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First();
                // The busiest port must exceed its threads times the reference devices per slot by
                // more than one device. Reaching twice that load makes the finding critical.
                double referenceLoad = s.ThreadsPerPort * SlotUsage.ReferenceDevicesPerSlot;
                if (busiest.Value <= referenceLoad + 1) continue;     // within one device of its reference load — noise
                var u = SlotUsage.Of(s, 0);
                findings.Add(new StreamFinding { Code = StreamFindingCode.PortDrift,
                    Args = new[] { s.Name, S(busiest.Key), S(busiest.Value), S(s.ThreadsPerPort),
                        S(Percent((double)busiest.Value / s.ThreadsPerPort) - 100), S(Percent(u.Ratio)) },
                    Critical = busiest.Value >= 2 * referenceLoad });
            }

            // Failover: lose a server → redistribute to the rest.
            var withCounts = scope.Where(s => s.DeviceCount.HasValue).ToList();
            // Only servers with a known device count add to the total, but the total is spread
            // over all scope servers but one. Example: 250 devices on 3 servers gives ceil(250/2)
            // = 125 each. Against 160 connections (0.78) nothing is reported, against 150 (83%) it
            // is tight, and against 120 it is an overload.
            int total = withCounts.Sum(s => s.DeviceCount.Value);
            if (scope.Count > 1 && total > 0) {
                int devicesAfterFailover = (int)Math.Ceiling(total / (double)(scope.Count - 1));
                // The smallest connection count is used, so the weakest remaining server is
                // assumed to take the full share. It is never zero because scope holds only
                // servers with connections.
                int capacity  = scope.Min(s => s.Connections);
                double r = devicesAfterFailover / (double)capacity;
                if (r >= 1.0)
                    findings.Add(new StreamFinding { Code = StreamFindingCode.FailoverOverload,
                        Args = new[] { S(devicesAfterFailover), S(capacity) }, Critical = true });
                else if (r >= TightRatio)
                    findings.Add(new StreamFinding { Code = StreamFindingCode.FailoverTight,
                        Args = new[] { S(devicesAfterFailover), S((int)Math.Round(r * 100)), S(capacity) } });
            }

            // Imbalance — only meaningful on a uniformly-configured farm.
            if (withCounts.Count >= 2
                && scope.Select(s => s.Connections).Distinct().Count() == 1) {
                int lo = withCounts.Min(s => s.DeviceCount.Value);
                int hi = withCounts.Max(s => s.DeviceCount.Value);
                if (hi >= 20 && (lo == 0 || (double)hi / lo > ImbalanceRatio))
                    findings.Add(new StreamFinding { Code = StreamFindingCode.Imbalance,
                        Args = new[] { S(lo), S(hi) } });
            }

            // Per-server consistency vs the site majority — only meaningful with a real majority present.
            findings.AddRange(ConsistencyFindings(scope));

            return findings;
        }

        private static IEnumerable<StreamFinding> ConsistencyFindings(List<FarmServer> servers) {
            var findings = new List<StreamFinding>();
            // Key on the null-safe site name.
            var bySite = servers.GroupBy(s => s.Site ?? "", StringComparer.OrdinalIgnoreCase);
            foreach (var site in bySite) {
                var siteServers = site.ToList();
                if (siteServers.Count < MinServersForMajority) continue;

                // The most common first/last port pair wins, with ties going to the lowest first
                // port. It counts only if more than half of the site holds it: with five servers,
                // 3 sharing a pair is a majority, but 2-2-1 is not.
                var portMajority = siteServers.GroupBy(s => Tuple.Create(s.FirstPort, s.LastPort))
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Item1).First();
                if (portMajority.Count() * 2 > siteServers.Count) {
                    int expected = PortCount(portMajority.Key.Item1, portMajority.Key.Item2);
                    foreach (var s in siteServers.Where(s => s.FirstPort != portMajority.Key.Item1
                                                    || s.LastPort  != portMajority.Key.Item2)) {
                        int got = PortCount(s.FirstPort, s.LastPort);
                        findings.Add(new StreamFinding { Code = StreamFindingCode.PortRangeMismatch,
                            Args = new[] { s.Name, Range(s.FirstPort, s.LastPort), S(got),
                                Range(portMajority.Key.Item1, portMajority.Key.Item2), S(expected) },
                            Critical = got < expected });      // fewer ports → lower throughput
                    }
                }

                // Thread counts follow the same strict-majority rule, and a server with fewer
                // threads than the majority is critical.
                var threadMajority = siteServers.GroupBy(s => s.ThreadsPerPort)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First();
                if (threadMajority.Count() * 2 > siteServers.Count) {
                    foreach (var s in siteServers.Where(s => s.ThreadsPerPort != threadMajority.Key))
                        findings.Add(new StreamFinding { Code = StreamFindingCode.ThreadsMismatch,
                            Args = new[] { s.Name, S(s.ThreadsPerPort), S(threadMajority.Key) },
                            Critical = s.ThreadsPerPort < threadMajority.Key });
                }
            }
            return findings;
        }

        /// <summary>
        /// Ports are counted inclusively, so 6890–6909 gives 20, and a reversed range gives 0.
        /// </summary>
        private static int PortCount(int first, int last) { return Math.Max(0, last - first + 1); }
        private static string Range(int first, int last) { return S(first) + "-" + S(last); }

        /// <summary>
        /// A server is a match when its exact name or FQDN is listed, or when its short name (the
        /// text before the first dot) equals any entry's short name, ignoring case. So
        /// "pvs02.example.com" in the list marks server "PVS02".
        /// </summary>
        private static bool IsUnreachable(HashSet<string> dead, FarmServer s) {
            if (dead.Count == 0 || s == null || s.Name == null) return false;
            if (dead.Contains(s.Name) || (s.Fqdn != null && dead.Contains(s.Fqdn))) return true;
            string shortName = s.Name.Split('.')[0];
            return dead.Any(d => string.Equals(d.Split('.')[0], shortName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tries the name, then the best name, then the short name, returning the first positive
        /// count. Matching follows the dictionary's own comparer, and 0 means unknown.
        /// </summary>
        private static int Lookup(IReadOnlyDictionary<string,int> cpus, FarmServer s) {
            if (cpus == null) return 0;
            foreach (var c in new[] { s.Name, s.BestName, s.Name?.Split('.')[0] })
                if (c != null && cpus.TryGetValue(c, out var v) && v > 0) return v;
            return 0;
        }

        private static string S(int v)       { return v.ToString(CultureInfo.InvariantCulture); }
        // Devices per slot, as a percentage of the reference rate.
        private static int Percent(double devicesPerSlot) {
            // A rate equal to the reference gives 100.
            return (int)Math.Round(devicesPerSlot / SlotUsage.ReferenceDevicesPerSlot * 100);
        }
    }

    /// <summary>
    /// Holds the lowest and highest counts, the names at each end and an imbalance flag. The names
    /// start empty rather than null.
    /// </summary>
    public sealed class VDiskSpread {
        public int Min, Max;
        public string Fewest = "", Most = "";
        public bool Imbalanced;
    }
}
