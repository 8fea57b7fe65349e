using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PvsRamHealthCheck.Core.Measurement
{
    /// <summary>
    /// What we recognize as "not a dedicated cache server". The report does not draw a conclusion, it
    /// notes, neutrally, which roles are registered.
    /// Matching is against both DisplayName and Name (e.g. "SQL Server (MSSQLSERVER)" has Name=MSSQLSERVER).
    /// </summary>
    public static class KnownServices
    {
        /// <summary>
        /// CultureInvariant keeps case-insensitive matching the same whatever the host's culture
        /// is.
        /// </summary>
        private static Regex Rx(string p) => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Anchored patterns match an exact service name. Unanchored ones such as "Citrix
        /// Licensing" match anywhere in a display name. Several rows may name the same role; it is
        /// reported once.
        /// </summary>
        public static readonly (Regex Pattern, string Role)[] NonDedicatedRoles =
        {
            (Rx(@"^MSSQLSERVER$|^MSSQL\$"), "SQL Server"),
            (Rx(@"^SQLBrowser$"), "SQL Server"),
            (Rx(@"^W3SVC$"), "IIS"),
            (Rx(@"^NTDS$"), "Active Directory"),
            (Rx(@"^DHCPServer$"), "DHCP"),
            (Rx(@"^DNS$"), "DNS"),
            (Rx(@"^vmms$"), "Hyper-V host"),
            (Rx(@"^CitrixLicensing$|Citrix Licensing"), "Citrix License Server"),
            (Rx(@"^CitrixBrokerService$|^CitrixConfigurationService$"), "Citrix Delivery Controller"),
            (Rx(@"^CitrixMonitor$|Citrix Monitor Service"), "Citrix Director/Monitoring"),
            (Rx(@"^MSExchange"), "Exchange"),
            (Rx(@"^SplunkForwarder$|^Splunkd$"), "Splunk"),
        };

        /// <summary>The provisioning stream service by its catalog name.</summary>
        public const string PvsStreamService = "StreamService";

        /// <summary>
        /// Tuple element names are not part of the type, so the (Pattern, Kind) table below passes
        /// as the Role parameter.
        /// </summary>
        public static List<string> MatchRoles(IEnumerable<(string Name, string DisplayName)> running)
            => Match(running, NonDedicatedRoles);

        /// <summary>Memory managers are NOT a "shared host"; they are a different class of memory influence.</summary>
        public static readonly (Regex Pattern, string Kind)[] MemoryManagers =
        {
            (Rx(@"Norskale|WemAgent|Workspace Environment Management"), "Citrix WEM Agent (memory optimization)"),
            (Rx(@"AppSense|Ivanti.*Performance|AMPerformanceManager"), "Ivanti/AppSense Performance Manager"),
            (Rx(@"RES.*Workspace|Ivanti Workspace Control"), "Ivanti Workspace Control"),
            (Rx(@"^VMTools$|VMware Tools"), "VMware Tools (memory ballooning possible)"),
            (Rx(@"^xensvc$|Citrix Tools for Virtual Machines|XenServer|Citrix Hypervisor"), "Citrix Hypervisor tools (memory ballooning possible)"),
            (Rx(@"^Nutanix|^NutanixGuestTools"), "Nutanix Guest Tools (memory ballooning possible)"),
        };

        public static List<string> MatchMemoryManagers(IEnumerable<(string Name, string DisplayName)> running)
            => Match(running, MemoryManagers);

        /// <summary>True when the PVS stream service is among the running services, matched by service name.</summary>
        public static bool HasPvsStreamService(IEnumerable<(string Name, string DisplayName)> running)
            => running.Any(s => string.Equals(s.Name, PvsStreamService, StringComparison.OrdinalIgnoreCase));

        private static List<string> Match(
            IEnumerable<(string Name, string DisplayName)> running,
            (Regex Pattern, string Role)[] table)
        {
            var found = new List<string>();
            foreach (var s in running)
                foreach (var (pattern, role) in table)
                    if ((pattern.IsMatch(s.Name ?? "") || pattern.IsMatch(s.DisplayName ?? "")) && !found.Contains(role))
                        found.Add(role);
            return found;
        }
    }

}
