using System;
using System.Collections.Generic;

namespace PvsRamHealthCheck.Core.Model
{
    /// <summary>One server to measure, with its PVS stores. Mixed UNC + local on a single server is supported.</summary>
    public sealed class ServerTarget
    {
        public string ComputerName { get; }
        public List<StoreSpec> Stores { get; } = new List<StoreSpec>();

        public ServerTarget(string computerName)
        {
            // Whitespace-only names are rejected. The name is trimmed, so duplicate checks compare
            // names without surrounding blanks.
            if (string.IsNullOrWhiteSpace(computerName)) throw new ArgumentException(nameof(computerName));
            ComputerName = computerName.Trim();
        }
    }

    public sealed class StoreSpec
    {
        public string Path { get; }
        public string Name { get; }                // display name
        public int? VDiskCount { get; }
        public StoreKind Kind { get; }
        /// <summary>True when enumerated from the PVS farm view; false when typed by hand.</summary>
        public bool FromFarm { get; }
        public int? ActiveVDiskCount { get; }
        /// <summary>PVS write cache types of the store's images; empty where none were given.</summary>
        public IReadOnlyList<int> WriteCacheTypes { get; }

        /// <summary>
        /// Only types 1 and 7 count as server-side. Every other value, unknown ones included, does
        /// not.
        /// </summary>
        public static bool IsServerSideCache(int writeCacheType) => writeCacheType == 1 || writeCacheType == 7;

        public StoreSpec(string path, string name = null, int? vDiskCount = null, bool fromFarm = false, int? activeVDiskCount = null, IReadOnlyList<int> writeCacheTypes = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(nameof(path));
            Path = path.Trim();
            Name = name;
            VDiskCount = vDiskCount;
            FromFarm = fromFarm;
            ActiveVDiskCount = activeVDiskCount;
            // Null becomes empty, so callers need no null check.
            WriteCacheTypes = writeCacheTypes ?? new int[0];
            // Decided on the trimmed path. Only a leading double backslash means UNC; drive-letter
            // and relative paths count as Local.
            Kind = Path.StartsWith(@"\\", StringComparison.Ordinal) ? StoreKind.Unc : StoreKind.Local;
        }
    }
}
