namespace PvsRamHealthCheck.Core.Measurement;

using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Cim;

/// <summary>
/// Translation between a store path and the disk counter it lives on.
/// </summary>
public static class StoreResolver
{
    /// <summary>
    /// "D:" for a local store; null for a UNC store or anything we cannot read.
    /// </summary>
    public static string DriveLetterOf(string localPath)
    {
        // Only "X:..." paths qualify. A UNC path fails the colon test and returns null.
        if (string.IsNullOrEmpty(localPath) || localPath.Length < 2 || localPath[1] != ':') return null;
        if (!char.IsLetter(localPath[0])) return null;
        return char.ToUpperInvariant(localPath[0]) + ":";
    }

    /// <summary>
    /// Win32_LogicalDiskToPartition -> Win32_DiskDriveToDiskPartition, reversed: the physical
    /// disk index a drive letter lives on, or null when it cannot be found.
    /// </summary>
    public static int? DiskIndexForDrive(ICimQuery cim, string driveLetter)
    {
        // Each row pairs a partition (Antecedent) with the logical disk on it (Dependent). The
        // first row with a partition ID wins.
        IReadOnlyList<CimRow> logicalToPartition = cim.Query("Win32_LogicalDiskToPartition", null);
        string partitionId = logicalToPartition
            .Where(r => string.Equals(r.GetRow("Dependent")?.GetString("DeviceID"), driveLetter, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.GetRow("Antecedent")?.GetString("DeviceID"))
            .FirstOrDefault(id => id != null);
        if (partitionId == null) return null;

        // This second hop goes from the partition to the physical drive that holds it.
        IReadOnlyList<CimRow> physicalOnPartition = cim.Query("Win32_DiskDriveToDiskPartition", null);
        string diskDeviceId = physicalOnPartition
            .Where(r => string.Equals(r.GetRow("Dependent")?.GetString("DeviceID"), partitionId, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.GetRow("Antecedent")?.GetString("DeviceID"))
            .FirstOrDefault(id => id != null);
        // A null or unmatched device ID gives null here.
        return ParsePhysicalDriveIndex(diskDeviceId);
    }

    public static int? ParsePhysicalDriveIndex(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        int at = deviceId.IndexOf("PHYSICALDRIVE", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        // "\\.\PHYSICALDRIVE2" yields 2. Anything non-numeric after the marker yields null.
        return int.TryParse(deviceId.Substring(at + "PHYSICALDRIVE".Length), out int n) ? (int?)n : null;
    }

    /// <summary>
    /// The PhysicalDisk instance whose leading number is this disk index. Null when no
    /// instance matches.
    /// </summary>
    public static string FindPhysicalDiskInstance(IEnumerable<string> instanceNames, int diskIndex)
    {
        foreach (string name in instanceNames)
        {
            // _Total is the aggregate instance, not a disk.
            if (string.IsNullOrEmpty(name) || name == "_Total") continue;
            // An instance such as "0 C:" splits to "0", which must equal the disk index.
            string leading = name.Split(' ')[0];
            if (int.TryParse(leading, out int n) && n == diskIndex) return name;
        }
        return null;
    }

    /// <summary>
    /// \\host\share -> its parts in lower case, or false.
    /// </summary>
    public static bool TrySplitUnc(string uncPath, out string host, out string share)
    {
        host = share = null;
        if (string.IsNullOrEmpty(uncPath) || !uncPath.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        // RemoveEmptyEntries lets doubled or trailing backslashes still yield host and share.
        // Anything past the share is ignored.
        string[] parts = uncPath.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        host = parts[0].ToLowerInvariant();
        share = parts[1].ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// The LanmanServer instance that is the store's share, or null. Matches on the share
    /// name and accepts either the full host name or its first label.
    /// </summary>
    public static string FindSmbInstance(IEnumerable<string> instanceNames, string storeUncPath)
    {
        if (!TrySplitUnc(storeUncPath, out string host, out string share)) return null;
        string label = FirstLabel(host);

        foreach (string name in instanceNames)
        {
            if (string.IsNullOrEmpty(name) || name == "_Total") continue;
            // Leading backslashes are trimmed, so an instance name with or without them splits the
            // same way.
            string[] parts = name.TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;

            string serverPart = parts[0].ToLowerInvariant();
            if (parts[1].ToLowerInvariant() != share) continue;
            // Either side may be short or fully qualified. Store host "srv.domain" matches
            // instance "srv" through the first label.
            if (serverPart == host || FirstLabel(serverPart) == label) return name;
        }
        return null;
    }

    private static string FirstLabel(string host)
    {
        int dot = host.IndexOf('.');
        // A dot at position 0 keeps the name whole rather than reducing it to an empty label.
        return dot > 0 ? host.Substring(0, dot) : host;
    }
}
