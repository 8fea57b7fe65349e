using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Farm
{
    /// <summary>
    /// We don't invent what the admin can already see — the built-in DiskUsage and StreamProcesses
    /// reports, the PVS console. What the tool knows that the console doesn't is memory per server,
    /// so that is what this ranks on.
    ///
    /// Numbers and args only. The WORDING is localized at the presentation layer, because a freezing
    /// engine speaks for every client it will ever have.
    /// </summary>
    public static class FarmPlan
    {
        //  Below this many devices per vDisk a server runs barely more than its base processes, so
        //  "add RAM" is the whole answer and the plan shouldn't wander.
        public const int SmallImageDevices = 5;

        //  The median image hosts one machine, so images are not the unit of weight.
        public const double SmallImageShareTrigger = 0.1;

        //  Site spread is ignored below this — on a quiet farm those numbers are noise.
        public const double RamSpreadTrigger = 2.0;

        //  A device carries on the order of 1 MB of bookkeeping. If per-device load is LESS spread
        //  than the memory, it is processes and caches in proportion to memory — which is the normal
        //  picture, and not one to call out.
        public const double DeviceSpreadFollows = 1.5;

        /// <summary>
        /// Steps come out in a fixed order: fewer small images, stream capacity, one grouping step
        /// per site, load weighting, then RAM. A null or serverless farm gives an empty list, and
        /// null stream findings give no capacity step.
        /// </summary>
        public static List<PlanStep> Build(FarmInfo farm, IList<ServerResult> results,
                                           IList<StreamFinding> streamFindings,
                                           IDictionary<string, ulong> memoryByServer)
        {
            var steps = new List<PlanStep>();
            if (farm == null || farm.Servers.Count == 0)
                return steps;

            // Null results are read as no verdicts, so no RAM step is added.
            results = results ?? new List<ServerResult>();

            // The images step fires once small-image placements are at least a tenth of all
            // placements. For example, 3 of 20 gives 0.15. Zero placements never fire it.
            var p = farm.Placements(SmallImageDevices, 1);
            if (p != null && p.Placements > 0 && p.SmallPlacementShare >= SmallImageShareTrigger)
            {
                steps.Add(new PlanStep
                {
                    Code = PlanStepCode.ReduceImages,
                    Args = new[] { S(p.SmallImages), S(p.SmallDevices), S(p.Devices), S(p.SmallPlacements), S(p.Placements) }
                });
            }

            //  Counted once, whichever logical port they were on.
            var streamTargets = (streamFindings ?? new List<StreamFinding>())
                .Where(f => f.Code == StreamFindingCode.PortRangeMismatch
                         || f.Code == StreamFindingCode.ThreadsMismatch
                         || f.Code == StreamFindingCode.ThreadsBelowCpus)
                .Select(f => f.Args.Length > 0 ? f.Args[0] : "")
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (streamTargets.Count > 0)
            {
                // The count covers every server found, but only the first four names are listed.
                // For example, 6 servers gives "6" and four names.
                steps.Add(new PlanStep
                {
                    Code = PlanStepCode.StreamCapacity,
                    Args = new[] { S(streamTargets.Count), string.Join(", ", streamTargets.Take(4).ToArray()) }
                });
            }

            foreach (var sg in farm.Groupings(1).Where(x => x.WorthGrouping))
            {
                steps.Add(new PlanStep
                {
                    Code = PlanStepCode.GroupServers,
                    Site = sg.Site,
                    Args = new[]
                    {
                        S(sg.Servers), S(sg.Images), S(sg.MinImagesPerServer),
                        S(sg.MaxImagesPerServer), S(sg.ImagesPerServerAt(2)), S(sg.ImagesPerServerAt(3))
                    }
                });
            }

            var weighting = Weighting(farm, memoryByServer);
            if (weighting != null) steps.Add(weighting);

            int needRam = results.Count(r => r.RamVerdict == RamVerdict.TooLittle);
            if (needRam > 0)
            {
                steps.Add(new PlanStep
                {
                    Code = PlanStepCode.MeasureThenHardware,
                    Args = new[] { S(needRam) }
                });
            }
            return steps;
        }

        /// <summary>
        /// The one judgement the admin can't get by arithmetic: is the file load proportionate to
        /// the memory? If per-device load is spread LESS than the memory between two servers, it
        /// isn't — and that is an unbalanced STACK, not an unbalanced farm.
        /// The boot storm is the size of the largest server's load, so that's where it's flagged.
        /// </summary>
        private static PlanStep Weighting(FarmInfo farm, IDictionary<string, ulong> memoryByServer)
        {
            // A spread needs at least two servers with known memory, so a null map gives no
            // weighting step.
            if (memoryByServer == null || memoryByServer.Count < 2) return null;

            // Down servers, servers with an unknown or zero device count, and servers whose memory
            // can't be matched take no part.
            var rows = farm.Servers
                .Where(s => s.State != ServerState.Down && s.DeviceCount.HasValue && s.DeviceCount.Value > 0)
                .Select(s => new { Name = s.Name, Devices = s.DeviceCount.Value, Ram = Memory(memoryByServer, s.Name) })
                .Where(x => x.Ram > 0)
                .ToList();
            if (rows.Count < 2) return null;

            var small = rows.OrderBy(x => x.Ram).First();
            var large = rows.OrderByDescending(x => x.Ram).First();
            // For example, 64 GB against 16 GB is 4.0 and goes on, while 24 GB against 16 GB is
            // 1.5 and stops here.
            if ((double)large.Ram / small.Ram < RamSpreadTrigger) return null;

            // Averaged over every server sharing the smallest or largest size, so ties don't
            // depend on which one sorted first.
            double perSmall = rows.Where(x => x.Ram == small.Ram).Average(x => x.Devices);
            double perLarge = rows.Where(x => x.Ram == large.Ram).Average(x => x.Devices);
            if (perSmall <= 0) return null;
            // For example, 16 GB servers averaging 40 devices and 64 GB servers averaging 50 give
            // 1.25, below 1.5, so the step is raised. With 40 and 80 the ratio is 2.0 and it is
            // not.
            if (perLarge / perSmall >= DeviceSpreadFollows) return null;

            return new PlanStep
            {
                Code = PlanStepCode.LoadWeighting,
                Args = new[] { S(Gb(small.Ram)), S((int)Math.Round(perSmall)), S(Gb(large.Ram)), S((int)Math.Round(perLarge)) }
            };
        }

        /// <summary>
        /// Tries the exact name first, then the part before the first dot, so an FQDN server finds
        /// a short-name key. Zero means unknown and drops the server from weighting.
        /// </summary>
        private static ulong Memory(IDictionary<string, ulong> map, string name)
        {
            ulong v;
            if (map.TryGetValue(name ?? "", out v)) return v;
            var bare = (name ?? "").Split('.')[0];
            return map.TryGetValue(bare, out v) ? v : 0UL;
        }

        /// <summary>
        /// Rounds to whole GiB, so 17179869184 bytes gives 16.
        /// </summary>
        private static int Gb(ulong bytes) { return (int)Math.Round(bytes / 1073741824.0); }

        /// <summary>
        /// Invariant culture keeps args identical whatever the thread culture; wording is applied
        /// later.
        /// </summary>
        private static string S(int n) { return n.ToString(CultureInfo.InvariantCulture); }
    }
}
