using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Report
{
    /// <summary>
    /// Replaces every site-identifying value in a run and an acquired farm with stable, unrecognisable
    /// aliases before the report is rendered.
    ///
    /// PVS names tend to encode the estate ("CTX-PROD-PVS01", "PVS-STORE-NYC-A"), so an unedited
    /// report is near-deployable site-specific documentation. The run and the farm are changed in place.
    ///
    /// The mapping is stable for one pass, so the same value produces the same alias
    /// everywhere - across a farm table and per-server sections.
    ///
    /// Aliases take the form servers PVS01/PVS02, stores Store1/Store2, vDisks vDisk01, the farm "Farm".
    /// Numbered families are zero-padded to the width of their own count, so a twelve-server farm
    /// reads PVS01..PVS12 rather than PVS1..PVS12.
    /// </summary>
    public static class Anonymizer
    {
        /// <summary>Applies the transformation to a measured run and, optionally, the acquired farm metadata.</summary>
        public static void Apply(MeasurementRun run, FarmInfo farm)
        {
            // A farm may be null, in which case only the run is aliased; the run is required.
            if (run == null) throw new ArgumentNullException("run");

            var map = new Map();

            foreach (var server in run.Results)
            {
                map.Hosts.Note(Short(server.ComputerName));

                foreach (var store in server.Stores)
                {
                    map.Paths.Note(store.Spec.Path);
                    map.StoreNames.Note(store.Spec.Name);
                }

                foreach (var sample in server.Samples)
                    foreach (var path in sample.Stores.Keys)
                        map.Paths.Note(path);
            }

            // Farm values are recorded in the same map as the run's, so a server or store gets one
            // alias in both places.
            if (farm != null)
            {
                map.FarmName = farm.Name;
                foreach (var s in farm.Servers)
                {
                    map.Hosts.Note(Short(s.Name));
                    map.Hosts.Note(Short(s.Fqdn));
                    map.Sites.Note(s.Site);
                    foreach (var d in s.Devices)
                    {
                        map.Devices.Note(d.Name);
                        map.Disks.Note(d.Disk);
                    }
                }
                foreach (var s in farm.Stores)
                {
                    map.StoreNames.Note(s.Name);
                    map.Paths.Note(s.DefaultPath);
                    foreach (var kv in s.ServerPaths)
                    {
                        map.Hosts.Note(Short(kv.Key));
                        map.Paths.Note(kv.Value);
                    }
                    foreach (var n in s.Servers) map.Hosts.Note(Short(n));
                    foreach (var d in s.Disks) map.Disks.Note(d.Name);
                }
            }

            // Every value must be noted before this point. Aliases are numbered from the complete
            // sorted family, and Scrub needs the replacement table that Seal builds.
            map.Seal(run, farm);

            foreach (var server in run.Results)
            {
                server.ComputerName = map.Host(server.ComputerName);
                server.FailureDetail = map.Scrub(server.FailureDetail);

                foreach (var store in server.Stores)
                {
                    store.Spec = new StoreSpec(map.Paths.Of(store.Spec.Path), map.StoreNames.Of(store.Spec.Name), store.Spec.VDiskCount,
                        store.Spec.FromFarm, store.Spec.ActiveVDiskCount, store.Spec.WriteCacheTypes);

                    // A counter instance can embed the store path, so masking the Spec alone would
                    // leave the live value exposed; the same mapping must reach it too.
                    store.CounterInstance = map.Scrub(store.CounterInstance);
                }

                foreach (var sample in server.Samples)
                {
                    // The keys change, so the entries are copied out first; rewriting a dictionary
                    // while enumerating it throws.
                    var stores = sample.Stores.ToList();
                    sample.Stores.Clear();
                    foreach (var kv in stores) sample.Stores[map.Paths.Of(kv.Key)] = kv.Value;
                }

                // Only the arguments are scrubbed; each note's code is kept as it is.
                var notes = server.Notes.Select(n => new Note(n.Code, n.Args.Select(map.Scrub).ToArray())).ToList();
                server.Notes.Clear();
                server.Notes.AddRange(notes);
            }

            if (farm == null) return;

            // An empty or null farm name stays as it was.
            if (!string.IsNullOrEmpty(farm.Name)) farm.Name = Map.FarmAlias;

            foreach (var s in farm.Servers)
            {
                s.Name = map.Host(s.Name);
                s.Fqdn = map.Host(s.Fqdn);
                s.Site = map.Sites.Of(s.Site);
                foreach (var d in s.Devices) { d.Name = map.Devices.Of(d.Name); d.Disk = map.Disks.Of(d.Disk); }
            }
            foreach (var s in farm.Stores)
            {
                s.Name = map.StoreNames.Of(s.Name);
                s.DefaultPath = map.Paths.Of(s.DefaultPath);

                var paths = s.ServerPaths.ToList();
                s.ServerPaths.Clear();
                // Keys go through Host, so a short name and an FQDN for the same server end up on
                // one alias, and the later entry wins.
                foreach (var kv in paths) s.ServerPaths[map.Host(kv.Key)] = map.Paths.Of(kv.Value);

                var srv = s.Servers.ToList();
                s.Servers.Clear();
                foreach (var n in srv) s.Servers.Add(map.Host(n));

                foreach (var d in s.Disks) d.Name = map.Disks.Of(d.Name);
            }
        }

        static string Short(string host)
        {
            // Reduces a host to its first label, so "pvs01.corp.local" becomes "pvs01". Null or
            // blank input is returned as it is.
            return string.IsNullOrWhiteSpace(host) ? host : host.Trim().Split('.')[0];
        }

        /// <summary>One family of interchangeable values - hosts, stores, disks, devices.</summary>
        sealed class Names
        {
            readonly Func<string, int, int, string> _make;
            readonly SortedSet<string> _seen = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, string> _alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Names(Func<string, int, int, string> make) { _make = make; }

            /// <summary>Each recorded original with its alias.</summary>
            public IEnumerable<KeyValuePair<string, string>> Pairs { get { return _alias; } }

            public void Note(string original)
            {
                // The set is case-insensitive, so "PVS01" and "pvs01" collapse into one entry.
                if (!string.IsNullOrWhiteSpace(original)) _seen.Add(original.Trim());
            }

            public void Seal()
            {
                var n = 0;
                // Numbers follow sorted order, not discovery order, and total is the family size
                // used for padding.
                foreach (var original in _seen)
                    _alias[original] = _make(original, ++n, _seen.Count);
            }

            /// <summary>The alias for a value, or the value unchanged when it was never recorded.</summary>
            public string Of(string original)
            {
                if (string.IsNullOrWhiteSpace(original)) return original;
                string alias;
                // Values that were never recorded, including any looked up before Seal, come back
                // unchanged.
                return _alias.TryGetValue(original.Trim(), out alias) ? alias : original;
            }
        }

        /// <summary>
        /// The mapping for one anonymisation pass.
        ///
        /// Substitution is done by one regular expression over the whole string, longest original
        /// first, rather than by successive String.Replace calls, so a short token can never be
        /// replaced inside a longer value that holds it.
        /// </summary>
        sealed class Map
        {
            public const string FarmAlias = "Farm";

            /// <summary>The farm's own name, which has no alias of its own and is rendered as "Farm".</summary>
            public string FarmName;

            public readonly Names Hosts = new Names((o, n, total) => "PVS" + Number(n, total, 2));
            public readonly Names StoreNames = new Names((o, n, total) => "Store" + n.ToString(CultureInfo.InvariantCulture));
            public readonly Names Disks = new Names((o, n, total) => "vDisk" + Number(n, total, 2));
            public readonly Names Devices = new Names((o, n, total) => "Device" + Number(n, total, 4));
            public readonly Names Sites = new Names((o, n, total) => "Site" + n.ToString(CultureInfo.InvariantCulture));
            public readonly Names Paths = new Names((o, n, total) => PathAlias(o, n));

            Regex _scrub;
            Dictionary<string, string> _replacements;

            // Zero-pads to the width of the family, so a twelve-server farm reads PVS01..PVS12 rather
            // than PVS1..PVS12, sorting correctly as text.
            static string Number(int n, int total, int minDigits)
            {
                // For example, 150 hosts with minDigits 2 give a width of 3, so n = 7 becomes
                // "007". 120 devices keep the minimum of 4 and read "Device0001".
                var width = Math.Max(minDigits, total.ToString(CultureInfo.InvariantCulture).Length);
                return n.ToString("D" + width, CultureInfo.InvariantCulture);
            }

            public string Host(string name)
            {
                return string.IsNullOrWhiteSpace(name) ? name : Hosts.Of(Short(name));
            }

            public void Seal(MeasurementRun run, FarmInfo farm)
            {
                foreach (var names in new[] { Hosts, StoreNames, Disks, Devices, Sites, Paths }) names.Seal();

                _replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                IEnumerable<string> hosts = run.Results.Select(r => r.ComputerName);
                if (farm != null)
                    hosts = hosts.Concat(farm.Servers.SelectMany(s => new[] { s.Name, s.Fqdn })).Concat(farm.Stores.SelectMany(s => s.Servers.Concat(s.ServerPaths.Keys)));

                // Full names and FQDNs become whole keys, so an FQDN in free text is replaced
                // entirely rather than leaving its domain behind.
                foreach (var h in hosts.Where(h => !string.IsNullOrWhiteSpace(h)))
                    _replacements[h.Trim()] = Host(h);

                // The first family to claim an original wins. A value that is both a path and a
                // host takes the path alias, and host keys added above are never overwritten.
                foreach (var family in new[] { Paths, Hosts, Disks, StoreNames, Devices, Sites })
                    foreach (var p in family.Pairs)
                        if (!_replacements.ContainsKey(p.Key)) _replacements[p.Key] = p.Value;

                // The farm's own name can appear in a rendered reason, and would otherwise survive.
                if (!string.IsNullOrWhiteSpace(FarmName) && !_replacements.ContainsKey(FarmName.Trim()))
                    _replacements[FarmName.Trim()] = FarmAlias;

                // One alternation, longest first, matched case-insensitively. Tokens shorter than three
                // characters are left out because they match inside ordinary words ("on", "no").
                var alternatives = _replacements.Keys.Where(k => k.Length >= 3).OrderByDescending(k => k.Length)
                    .Select(Regex.Escape).ToList();

                // Null when no key is at least three characters long; Scrub then handles only
                // whole-string matches.
                _scrub = alternatives.Count == 0
                    ? null
                    : new Regex(string.Join("|", alternatives), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            public string Scrub(string text)
            {
                if (string.IsNullOrEmpty(text)) return text;

                string whole;
                // An exact whole-string match is tried first, so short tokens left out of the
                // regex still map when they stand alone.
                if (_replacements.TryGetValue(text.Trim(), out whole)) return whole;

                return _scrub == null ? text : _scrub.Replace(text, m => _replacements[m.Value]);
            }

            static string PathAlias(string original, int n)
            {
                // The path's form is kept. UNC gives "\\fileserver\Store3", "d:\vdisks" gives
                // "D:\Store2", and anything else gives "Store2".
                if (original.StartsWith(@"\\", StringComparison.Ordinal))
                    return @"\\fileserver\Store" + n.ToString(CultureInfo.InvariantCulture);

                if (original.Length >= 2 && original[1] == ':')
                    return char.ToUpperInvariant(original[0]) + @":\Store" + n.ToString(CultureInfo.InvariantCulture);

                return "Store" + n.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
