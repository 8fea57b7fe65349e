/*
 * Turns a farm's servers, stores and device bindings into the views the rest of the tool reads:
 * store specs per server, counts of streamed vDisks per server and per site, per-image placement
 * totals, and the spread between the lightest and heaviest servers. Every count starts the same
 * way: a server's devices are grouped by Disk name, case-insensitively and skipping blank names,
 * and a disk counts only when at least minimumActiveDevices devices are bound to it, with values
 * below 1 acting as 1. Groupings and StreamedVDiskSpread call SizingVDiskCount for each server,
 * and Groupings calls ActiveVDisksInSite once per site, which rescans all servers. Nothing is
 * cached, so each call reflects the Servers and Stores lists at that moment.
 */
namespace PvsRamHealthCheck.Core.Farm;

using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Model;

/// <summary>
/// What the farm says about itself, in the shape of the rest of this tool.
/// </summary>
/// <remarks>
/// vDisk counts per server are taken from the devices bound to it, and servers that are
/// down are left out.
/// </remarks>
public sealed class FarmInfo
{
    public List<FarmServer> Servers = new List<FarmServer>();
    public List<FarmStore> Stores = new List<FarmStore>();

    public string Name = "";
    public string DeviceFetchMode = "";
    public int DeviceWaitMs;
    public int LoadMs;

    /// <summary>
    /// Fewest servers with streamed vDisks needed before the spread is judged.
    /// </summary>
    public const int MinServersForSpread = 3;

    /// <summary>A server carrying at least this multiple of the lightest counts as imbalanced.</summary>
    public const int ImbalanceFactor = 2;

    /// <summary>The stores this server is attached to, each resolved to this server's own path.</summary>
    public IEnumerable<StoreSpec> StoresFor(FarmServer server)
    {
        foreach (FarmStore store in Stores)
        {
            // An empty Servers set attaches the store to every server; otherwise this server's
            // Name must be in the set, compared case-insensitively.
            if (store.Servers.Count > 0 && !store.Servers.Contains(server.Name)) continue;
            string path = store.PathFor(server.Name);
            // A store with neither a per-server override nor a default path yields nothing for
            // this server.
            if (string.IsNullOrWhiteSpace(path)) continue;

            // Stays null unless some disk reports ActiveDevices; then it counts the disks with
            // more than zero active devices, treating null as zero, so disks reporting 3, null and
            // 0 give 1.
            int? active = store.Disks.Any(d => d.ActiveDevices.HasValue)
                ? (int?)store.Disks.Count(d => (d.ActiveDevices ?? 0) > 0)
                : null;
            // The distinct write-cache types reported by the store's disks, in ascending order.
            int[] cache = store.Disks.Where(d => d.WriteCacheType.HasValue)
                .Select(d => d.WriteCacheType.Value).Distinct().OrderBy(x => x).ToArray();
            // The store's own VDiskCount wins; without it the number of listed disks is used, or
            // null when that list is empty.
            yield return new StoreSpec(path, store.Name,
                store.VDiskCount ?? (store.Disks.Count > 0 ? (int?)store.Disks.Count : null), true, active, cache);
        }
    }

    /// <summary>
    /// The number of vDisks a server streams to at least minimumActiveDevices of its devices.
    /// </summary>
    public int SizingVDiskCount(FarmServer server, int minimumActiveDevices)
    {
        // Unlike the farm-wide methods below, this does not check the server's State.
        if (server == null || server.Devices.Count == 0) return 0;
        var byDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (FarmDevice d in server.Devices)
        {
            if (string.IsNullOrWhiteSpace(d.Disk)) continue;
            byDisk[d.Disk] = byDisk.TryGetValue(d.Disk, out int n) ? n + 1 : 1;
        }
        // Example: devices on disks "A", "a" and "B" with a minimum of 2 give A=2 and B=1, so the
        // result is 1.
        return byDisk.Count(kv => kv.Value >= Math.Max(1, minimumActiveDevices));
    }

    /// <summary>
    /// Counts distinct disk names, so a vDisk streamed by two servers in the site counts once. An
    /// empty site matches every server, and a server with no Site matches any site.
    /// </summary>
    public int ActiveVDisksInSite(string site, int minimumActiveDevices)
    {
        var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FarmServer server in Servers)
        {
            if (server.State == ServerState.Down) continue;
            if (!string.IsNullOrEmpty(site) && !string.IsNullOrEmpty(server.Site)
                && !string.Equals(server.Site, site, StringComparison.OrdinalIgnoreCase)) continue;

            var byDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (FarmDevice d in server.Devices)
            {
                if (string.IsNullOrWhiteSpace(d.Disk)) continue;
                byDisk[d.Disk] = byDisk.TryGetValue(d.Disk, out int n) ? n + 1 : 1;
            }
            foreach (KeyValuePair<string, int> kv in byDisk)
                if (kv.Value >= Math.Max(1, minimumActiveDevices)) distinct.Add(kv.Key);
        }
        return distinct.Count;
    }

    /// <summary>
    /// Per-image load, summed over every server that is not down.
    /// </summary>
    public PlacementStats Placements(int smallImageThreshold, int minimumActiveDevices)
    {
        var devicesPerDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var serversPerDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (FarmServer server in Servers)
        {
            if (server.State == ServerState.Down) continue;
            var byDisk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (FarmDevice d in server.Devices)
            {
                if (string.IsNullOrWhiteSpace(d.Disk)) continue;
                byDisk[d.Disk] = byDisk.TryGetValue(d.Disk, out int n) ? n + 1 : 1;
            }
            foreach (KeyValuePair<string, int> kv in byDisk)
            {
                if (kv.Value < Math.Max(1, minimumActiveDevices)) continue;
                // devicesPerDisk adds up devices across servers, while serversPerDisk counts the
                // servers that stream the disk at the threshold.
                devicesPerDisk[kv.Key] = devicesPerDisk.TryGetValue(kv.Key, out int d0) ? d0 + kv.Value : kv.Value;
                serversPerDisk[kv.Key] = serversPerDisk.TryGetValue(kv.Key, out int s) ? s + 1 : 1;
            }
        }

        // Placements sums the server counts, so one disk streamed from three servers adds three.
        var stats = new PlacementStats
        {
            SmallImageThreshold = smallImageThreshold,
            Images = devicesPerDisk.Count,
            Devices = devicesPerDisk.Values.Sum(),
            Placements = serversPerDisk.Values.Sum()
        };
        foreach (KeyValuePair<string, int> kv in devicesPerDisk)
        {
            // Small means fewer devices in total than the threshold. With a threshold of 5, a disk
            // with 2 devices on each of two servers is small and adds 4 devices and 2 placements.
            if (kv.Value >= smallImageThreshold) continue;
            stats.SmallImages++;
            stats.SmallDevices += kv.Value;
            stats.SmallPlacements += serversPerDisk[kv.Key];
        }
        return stats;
    }

    /// <summary>
    /// Per site, how the streamed vDisks are spread over the servers that are not down.
    /// </summary>
    public List<SiteGrouping> Groupings(int minimumActiveDevices)
    {
        var bySite = new List<SiteGrouping>();
        var counts = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (FarmServer server in Servers)
        {
            if (server.State == ServerState.Down) continue;
            int n = SizingVDiskCount(server, minimumActiveDevices);
            // Servers that stream nothing are left out, so every list has at least one entry
            // before Min and Max are taken.
            if (n <= 0) continue;
            // Servers without a site share the empty key. For that group ActiveVDisksInSite("")
            // counts images across every server that is not down.
            string site = string.IsNullOrEmpty(server.Site) ? "" : server.Site;
            if (!counts.TryGetValue(site, out List<int> list)) counts[site] = list = new List<int>();
            list.Add(n);
        }
        foreach (KeyValuePair<string, List<int>> kv in counts)
        {
            List<int> c = kv.Value;
            bySite.Add(new SiteGrouping
            {
                Site = kv.Key,
                Servers = c.Count,
                Images = ActiveVDisksInSite(kv.Key, minimumActiveDevices),
                MinImagesPerServer = c.Min(),
                MaxImagesPerServer = c.Max(),
                AverageImagesPerServer = c.Average()
            });
        }
        // Sorted case-insensitively by site name, so the empty site comes first.
        return bySite.OrderBy(x => x.Site, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The fewest and most streamed vDisks per server; null with fewer than
    /// MinServersForSpread servers streaming any.
    /// </summary>
    public VDiskSpread StreamedVDiskSpread(int minimumActiveDevices)
    {
        var ranked = Servers
            .Where(s => s.State != ServerState.Down)
            .Select(s => new { Name = s.Name, Count = SizingVDiskCount(s, minimumActiveDevices) })
            .Where(s => s.Count > 0).OrderBy(s => s.Count).ToList();
        if (ranked.Count < MinServersForSpread) return null;

        // The list is sorted ascending, so the first entry is the lightest and the last the
        // heaviest; on equal counts the order of Servers is kept.
        var fewest = ranked[0];
        var most = ranked[ranked.Count - 1];
        // Names are cut at the first dot. With a factor of 2, counts 3 and 6 are imbalanced, while
        // 3 and 5 are not.
        return new VDiskSpread
        {
            Min = fewest.Count, Max = most.Count,
            Fewest = (fewest.Name ?? "").Split('.')[0],
            Most = (most.Name ?? "").Split('.')[0],
            Imbalanced = most.Count >= ImbalanceFactor * fewest.Count
        };
    }

    public FarmServer ServerFor(string computerName)
    {
        if (string.IsNullOrEmpty(computerName)) return null;
        string host = computerName.Split('.')[0];
        // Returns the first server whose Name or Fqdn equals the input, or whose Name's first
        // label equals the input's first label. So "ps01.example" matches a server named "ps01".
        return Servers.FirstOrDefault(s =>
            string.Equals(s.Name, computerName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.Fqdn, computerName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals((s.Name ?? "").Split('.')[0], host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The server with the most devices.</summary>
    public FarmServer Busiest => Servers.Where(s => s.DeviceCount.HasValue).OrderByDescending(s => s.DeviceCount.Value).FirstOrDefault();
}

/// <summary>
/// Holds one step: its code, its string arguments (an empty array by default) and its site (an
/// empty string by default).
/// </summary>
public sealed class PlanStep
{
    public PlanStepCode Code;
    public string[] Args = new string[0];
    public string Site = "";
}
