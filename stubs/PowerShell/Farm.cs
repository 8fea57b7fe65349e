// Stand-in for the farm's PowerShell host with its snap-in: the farm, read from a plain description
// file. One record per line, fields separated by '|', '#' starts a comment:
//   farm|<name>
//   connection|<server the console connects to by default>
//   server|<name>|<fqdn>|<first port>|<last port>|<threads per port>|<site>|<status: 1 up, 0 down>
//   store|<name>|<default path>
//   storeserver|<store>|<server>[|<path on that server>]
//   vdisk|<store>|<name>|<write cache type>|<write cache size MB>
//   device|<name>|<server>|<port>|<active: 1 or 0>|<retries>|<store>\<vdisk>
// A server answers a connection when its status is up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PowerShellStandIn
{
    /// <summary>
    /// Farm.Read fills the farm's lists line by line, in file order, and Answers then looks servers
    /// up in them by name or FQDN, ignoring case. A field missing from the end of a record reads as
    /// an empty string, and a record of an unknown kind is skipped. A storeserver line must come
    /// after its store line, since First throws when no store has that name.
    /// </summary>
    internal sealed class Farm
    {
        public string Name = "";
        public string DefaultConnection = "";
        public readonly List<Server> Servers = new List<Server>();
        public readonly List<Store> Stores = new List<Store>();
        public readonly List<VDisk> VDisks = new List<VDisk>();
        public readonly List<Device> Devices = new List<Device>();

        public sealed class Server { public string Name, Fqdn, FirstPort, LastPort, ThreadsPerPort, Site, Status; }
        public sealed class Store
        {
            public string Name, DefaultPath;
            public readonly List<string> Servers = new List<string>();
            public readonly Dictionary<string, string> ServerPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        public sealed class VDisk { public string Store, Name, WriteCacheType, WriteCacheSizeMb; }
        public sealed class Device { public string Name, Server, Port, VDisk; public bool Active; public int Retries; }

        public bool Answers(string name) => !string.IsNullOrEmpty(name) && Servers.Any(s =>
            (s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || s.Fqdn.Equals(name, StringComparison.OrdinalIgnoreCase))
            && s.Status.Trim() == "1");

        public static Farm Read(string path)
        {
            var farm = new Farm();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                var f = line.Split('|').Select(x => x.Trim()).ToArray();
                string At(int i) => i < f.Length ? f[i] : "";
                switch (f[0])
                {
                    case "farm": farm.Name = At(1); break;
                    case "connection": farm.DefaultConnection = At(1); break;
                    case "server":
                        farm.Servers.Add(new Server { Name = At(1), Fqdn = At(2), FirstPort = At(3), LastPort = At(4), ThreadsPerPort = At(5), Site = At(6), Status = At(7) });
                        break;
                    case "store": farm.Stores.Add(new Store { Name = At(1), DefaultPath = At(2) }); break;
                    case "storeserver":
                        var store = farm.Stores.First(s => s.Name.Equals(At(1), StringComparison.OrdinalIgnoreCase));
                        store.Servers.Add(At(2));
                        if (At(3).Length > 0) store.ServerPaths[At(2)] = At(3);
                        break;
                    case "vdisk": farm.VDisks.Add(new VDisk { Store = At(1), Name = At(2), WriteCacheType = At(3), WriteCacheSizeMb = At(4) }); break;
                    case "device":
                        farm.Devices.Add(new Device { Name = At(1), Server = At(2), Port = At(3), Active = At(4) == "1", Retries = int.Parse(At(5)), VDisk = At(6) });
                        break;
                }
            }
            return farm;
        }
    }
}
