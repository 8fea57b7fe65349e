/*
 * Turns a MeasurementRun, plus an optional farm configuration, into one JSON string and rebuilds
 * both from such a string. Serialize drives a JsonWriter in a fixed order: header fields, options,
 * the farm section when there is one, then one object per server result written by WriteServer
 * with its means, stores, notes and per-sample readings. Deserialize parses the text into a
 * JsonValue tree and checks the tool marker and schema version before reading anything else. It
 * then restores options and the run, and hands the farm and server parts to ReadFarm and
 * ReadServer. When a field is absent, the reader either keeps a nullable property null or falls
 * back to a default, and any rejected file surfaces as a ReadException with a ReadFailure reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Report
{
    /// <summary>
    /// The measurement as a JSON document, written for automated consumers: every raw
    /// statement behind a verdict and the samples it is computed from, so regression
    /// tests can pin verdicts against real measurements instead of against invented
    /// numbers. Numbers are raw (bytes, seconds, percent); <see cref="Serialize"/> is a
    /// pure function, so the tests call it without capturing console output.
    /// </summary>
    public static class ResultJson
    {
        /// Bumped whenever the layout changes.
        /// A missing field at an older version means "not measured", not zero -
        /// consumers must check before comparing.
        public const int SchemaVersion = 3;

        /// Oldest schema a reader still understands.
        /// The fields of version 3 simply stay absent in older files.
        public const int MinimumReadableSchema = 2;

        /// <summary>
        /// Serializes the measurement. <paramref name="toolVersion"/> identifies the
        /// engine that wrote the file; the farm section records the configuration as it
        /// was read, not conclusions drawn from it.
        /// </summary>
        public static string Serialize(MeasurementRun run, string toolVersion,
            FarmInfo farm = null)
        {
            // The writer works only from call order: each Name is followed by the single value or
            // container it labels, and every BeginObject or BeginArray below is closed by its
            // matching End call before ToString is taken.
            var w = new JsonWriter();
            w.BeginObject();

            // This exact string is the marker Deserialize compares against, case-sensitively.
            // Changing it here without changing that check makes every new file fail as
            // NotAMeasurement.
            w.Name("tool").Value("PVS RAM Health Check");
            w.Name("toolVersion").Value(toolVersion);
            // Deserialize refuses any file whose number here is below MinimumReadableSchema, so
            // bumping the constant also means deciding whether older files stay readable.
            w.Name("schemaVersion").Value(SchemaVersion);
            w.Name("startedAt").Value(run.StartedAt);
            w.Name("finishedAt").Value(run.FinishedAt);
            w.Name("cancelled").Value(run.Cancelled);

            w.Name("options").BeginObject();
            // TimeSpans go out as fractional seconds. For example, a 10-minute duration becomes
            // 600 and a 2.5 s interval becomes 2.5. Deserialize turns them back into TimeSpans and
            // ignores values that are not positive.
            w.Name("durationSeconds").Value(run.Options.Duration.TotalSeconds);
            w.Name("intervalSeconds").Value(run.Options.Interval.TotalSeconds);
            w.Name("plannedSamples").Value(run.Options.SampleCount);
            w.EndObject();

            // The farm section is written only when there is at least one farm server or store.
            if (farm != null && (farm.Servers.Count > 0 || farm.Stores.Count > 0))
            {
                // This section opens only under the condition above, and ReadFarm applies the same
                // emptiness test when reading, so a farm with no servers and no stores reads back
                // as null either way.
                w.Name("farm").BeginObject();
                // Empty strings are written as null so the file never holds "". ReadFarm turns a
                // null name back into "", which restores the original value.
                w.Name("name").Value(string.IsNullOrEmpty(farm.Name) ? null : farm.Name);
                w.Name("deviceFetchMode").Value(
                    string.IsNullOrEmpty(farm.DeviceFetchMode) ? null : farm.DeviceFetchMode);
                // Farm-wide gathering timings (milliseconds).
                w.Name("deviceWaitMs").Value(farm.DeviceWaitMs);
                w.Name("loadMs").Value(farm.LoadMs);
                // Farm servers keep the order of farm.Servers. Only the port loads and the store
                // server names and paths below are sorted.
                w.Name("servers").BeginArray();
                foreach (var s in farm.Servers)
                {
                    w.BeginObject();
                    w.Name("name").Value(s.Name);
                    // As with the farm name, an empty FQDN is written as null rather than "".
                    w.Name("fqdn").Value(string.IsNullOrEmpty(s.Fqdn) ? null : s.Fqdn);
                    w.Name("site").Value(s.Site);
                    w.Name("firstPort").Value(s.FirstPort);
                    w.Name("lastPort").Value(s.LastPort);
                    w.Name("threadsPerPort").Value(s.ThreadsPerPort);
                    w.Name("connections").Value(s.Connections);
                    // ReadFarm keeps deviceCount nullable, so a missing count stays
                    // distinguishable from zero devices.
                    w.Name("deviceCount").Value(s.DeviceCount);
                    w.Name("statusRaw").Value(string.IsNullOrEmpty(s.StatusRaw) ? null : s.StatusRaw);
                    // Device distribution per port, sorted by port so the file is
                    // deterministic.
                    w.Name("portLoad").BeginArray();
                    // Ascending port order. A load of {6892: 3, 6890: 5} is written as 6890 first,
                    // then 6892. Each entry is an object rather than a JSON member because ports
                    // are integers.
                    foreach (var pl in s.PortLoad.OrderBy(x => x.Key))
                    {
                        w.BeginObject();
                        w.Name("port").Value(pl.Key);
                        w.Name("devices").Value(pl.Value);
                        w.EndObject();
                    }
                    w.EndArray();
                    // Per-device entries behind the load counts.
                    w.Name("devices").BeginArray();
                    // Devices are written in source order. Each one carries its port, so ReadFarm
                    // can rebuild the list without the portLoad summary.
                    foreach (var d in s.Devices)
                    {
                        w.BeginObject();
                        w.Name("name").Value(d.Name);
                        w.Name("port").Value(d.Port);
                        w.Name("retries").Value(d.Retries);
                        // A device without a disk name gets null instead of an empty string.
                        w.Name("disk").Value(string.IsNullOrEmpty(d.Disk) ? null : d.Disk);
                        w.EndObject();
                    }
                    w.EndArray();
                    w.EndObject();
                }
                w.EndArray();

                // Stores with their servers, path overrides and vDisks.
                w.Name("stores").BeginArray();
                foreach (var store in farm.Stores)
                {
                    w.BeginObject();
                    w.Name("name").Value(store.Name);
                    w.Name("defaultPath").Value(store.DefaultPath);
                    w.Name("vDiskCount").Value(store.VDiskCount);
                    w.Name("servers").BeginArray();
                    // Names are sorted with ordinal, case-insensitive comparison, so "pvs02" and
                    // "PVS01" come out as PVS01, pvs02 whatever order the source collection holds.
                    // ReadFarm skips blank names when adding them back.
                    foreach (var sv in store.Servers.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        w.Value(sv);
                    w.EndArray();
                    // Per-server path override.
                    w.Name("serverPaths").BeginArray();
                    // Overrides are sorted by server name with the same comparison. They are
                    // written as an array of server/path pairs, and ReadFarm rebuilds the
                    // dictionary from them, where a later duplicate server overwrites an earlier
                    // one.
                    foreach (var sp in store.ServerPaths.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        w.BeginObject();
                        w.Name("server").Value(sp.Key);
                        w.Name("path").Value(sp.Value);
                        w.EndObject();
                    }
                    w.EndArray();
                    w.Name("disks").BeginArray();
                    // The write-cache type stays numeric, exactly as the farm reports it. ReadFarm
                    // reads it back as a nullable int.
                    foreach (var disk in store.Disks)
                    {
                        w.BeginObject();
                        w.Name("name").Value(disk.Name);
                        w.Name("writeCacheType").Value(disk.WriteCacheType);
                        w.Name("writeCacheSizeMb").Value(disk.WriteCacheSizeMb);
                        w.Name("activeDevices").Value(disk.ActiveDevices);
                        w.EndObject();
                    }
                    w.EndArray();
                    w.EndObject();
                }
                w.EndArray();

                // Closes the farm object, whose presence alone tells a reader that farm data
                // exists.
                w.EndObject();
            }

            // One object per entry of run.Results, in list order. ReadServer restores them in the
            // same order.
            w.Name("servers").BeginArray();
            foreach (var r in run.Results) WriteServer(w, r);
            w.EndArray();

            w.EndObject();
            // Only the text is returned. Writing it to disk or the console is left to the caller.
            return w.ToString();
        }

        /// <summary>
        /// Writes one unnamed object, so it must be called while the writer is inside an array, as
        /// Serialize does for "servers".
        /// </summary>
        private static void WriteServer(JsonWriter w, ServerResult r)
        {
            w.BeginObject();
            w.Name("name").Value(r.ComputerName);
            // Enums are stored by member name, which makes those names part of the file format.
            // ReadServer parses them back with AsEnum and supplies a fallback for each field.
            w.Name("status").Value(r.Status.ToString());
            // FailureCode.None is written as null, and ReadServer passes None as the fallback for
            // this field.
            w.Name("failureCode").Value(r.FailureCode == FailureCode.None ? null : r.FailureCode.ToString());
            w.Name("failureDetail").Value(r.FailureDetail);
            w.Name("verdict").Value(r.Verdict.ToString());
            w.Name("reserveVerdict").Value(r.ReserveVerdict.ToString());
            w.Name("coverageVerdict").Value(r.CoverageVerdict.ToString());
            w.Name("provisional").Value(r.Provisional);
            // Recommendation.None is also written as null, with None as ReadServer's fallback.
            w.Name("recommendation").Value(r.Recommendation == Recommendation.None ? null : r.Recommendation.ToString());
            w.Name("ramVerdict").Value(r.RamVerdict.ToString());
            w.Name("os").Value(r.OsCaption);
            w.Name("osVersion").Value(r.OsVersion);
            w.Name("systemDrive").Value(r.SystemDrive);
            w.Name("totalPhysicalMemoryBytes").Value(r.TotalPhysicalMemory);
            w.Name("logicalProcessors").Value(r.LogicalProcessors);
            // A missing uptime stays null instead of 0 seconds. ReadServer sets Uptime only when a
            // number is present.
            w.Name("uptimeSeconds").Value(r.Uptime == null ? (double?)null : r.Uptime.Value.TotalSeconds);
            w.Name("startedAt").Value(r.StartedAt);
            w.Name("finishedAt").Value(r.FinishedAt);
            w.Name("plannedSamples").Value(r.PlannedSamples);
            // This count is derived from the samples written below. ReadServer does not read it,
            // because the reloaded Samples list already holds the count.
            w.Name("collectedSamples").Value(r.Samples.Count);
            // ReadServer falls back to true when this flag is absent.
            w.Name("standbyBreakdownAvailable").Value(r.StandbyBreakdownAvailable);
            // The key is always present: true or false when the result holds a value, and an
            // explicit JSON null otherwise, which reads back as a null bool.
            if (r.PvsStreamServiceRunning != null)
                w.Name("pvsStreamServiceRunning").Value(r.PvsStreamServiceRunning.Value);
            else
                w.Name("pvsStreamServiceRunning").Null();
            w.Name("nonDedicatedRoles").BeginArray();
            foreach (var role in r.NonDedicatedRoles) w.Value(role);
            w.EndArray();
            w.Name("memoryManagers").BeginArray();
            foreach (var b in r.MemoryManagers) w.Value(b);
            w.EndArray();

            // Means are grouped in their own object. ReadServer reads each one as a nullable
            // value, so a mean missing from the file stays null rather than zero.
            w.Name("means").BeginObject();
            w.Name("availableBytes").Value(r.MeanAvailableBytes);
            w.Name("availablePercent").Value(r.AvailablePercent);
            w.Name("modifiedPageListBytes").Value(r.MeanModifiedPageListBytes);
            w.Name("standbyNormalPriorityBytes").Value(r.MeanStandbyNormalBytes);
            w.Name("standbyReserveBytes").Value(r.MeanStandbyReserveBytes);
            w.Name("cacheBytes").Value(r.MeanCacheBytes);
            w.Name("standbyCacheLifetimeSeconds").Value(r.MeanStandbyCacheLifetimeSeconds);
            w.Name("pagesInputPerSec").Value(r.MeanPagesInputPerSec);
            w.Name("pagesInputVariation").Value(r.PagesInputVariation);
            w.EndObject();
            // Turnover and the read trend sit beside "means", not inside it, and ReadServer reads
            // them from the server object itself.
            w.Name("cacheTurnover").Value(r.CacheTurnover);
            w.Name("storeReadTrend").Value(r.StoreReadTrend);

            w.Name("networkAdapter").Value(r.NetworkAdapter);
            w.Name("meanNetworkSentBytesPerSec").Value(r.MeanNetworkSentBytesPerSec);
            w.Name("networkSentBytesInWindow").Value(r.NetworkSentBytesInWindow);

            // One object per store of the server, with its description (Spec) followed by the
            // values measured for it.
            w.Name("stores").BeginArray();
            foreach (var sr in r.Stores)
            {
                w.BeginObject();
                // The path is the one field ReadServer cannot do without: a store entry with a
                // blank path is skipped when reading.
                w.Name("path").Value(sr.Spec.Path);
                w.Name("storeName").Value(sr.Spec.Name);
                w.Name("kind").Value(sr.Spec.Kind.ToString());
                w.Name("vDiskCount").Value(sr.Spec.VDiskCount);
                // Fields describing where the store came from in the farm configuration.
                w.Name("fromFarm").Value(sr.Spec.FromFarm);
                w.Name("activeVDiskCount").Value(sr.Spec.ActiveVDiskCount);
                // Write-cache types go out as a plain array of integers. The reader keeps only the
                // entries that read as integers.
                w.Name("writeCacheTypes").BeginArray();
                foreach (var wct in sr.Spec.WriteCacheTypes) w.Value(wct);
                w.EndArray();
                // If this state name is missing or unknown, ReadServer falls back to
                // StoreMeasureState.Measured.
                w.Name("state").Value(sr.State.ToString());
                w.Name("counterInstance").Value(sr.CounterInstance);
                w.Name("diskIndex").Value(sr.DiskIndex);
                w.Name("sharesDiskWithOs").Value(sr.SharesDiskWithOs);
                w.Name("meanReadBytesPerSec").Value(sr.MeanReadBytesPerSec);
                w.Name("meanAvgSecPerRead").Value(sr.MeanAvgSecPerRead);

                // Absent intervals are written as a plain count. ReadServer reads a missing count
                // as 0.
                w.Name("absentIntervals").Value(sr.AbsentIntervals);
                w.Name("coverageVerdict").Value(sr.CoverageVerdict.ToString());
                w.Name("readBytesInWindow").Value(sr.ReadBytesInWindow);
                w.Name("quietSampleShare").Value(sr.QuietSampleShare);
                w.EndObject();
            }
            w.EndArray();

            // Each note is its code name plus string arguments. ReadServer drops any note whose
            // code no longer parses to a NoteCode.
            w.Name("notes").BeginArray();
            foreach (var note in r.Notes)
            {
                w.BeginObject();
                w.Name("code").Value(note.Code.ToString());
                w.Name("args").BeginArray();
                foreach (var a in note.Args) w.Value(a);
                w.EndArray();
                w.EndObject();
            }
            w.EndArray();

            // Raw samples in collection order. These are the values the means and verdicts above
            // are computed from.
            w.Name("samples").BeginArray();
            foreach (var s in r.Samples)
            {
                w.BeginObject();
                // The timestamp is stored under the short key "t", so readers must look it up by
                // that name.
                w.Name("t").Value(s.Timestamp);
                w.Name("intervalSeconds").Value(s.IntervalSeconds);
                w.Name("availableBytes").Value(s.AvailableBytes);
                w.Name("cacheBytes").Value(s.CacheBytes);
                w.Name("standbyNormalPriorityBytes").Value(s.StandbyCacheNormalPriorityBytes);
                w.Name("standbyReserveBytes").Value(s.StandbyCacheReserveBytes);
                w.Name("standbyCoreBytes").Value(s.StandbyCacheCoreBytes);
                w.Name("modifiedPageListBytes").Value(s.ModifiedPageListBytes);
                w.Name("standbyCacheLifetimeSeconds").Value(s.StandbyCacheLifetimeSeconds);
                w.Name("pagesInputPerSec").Value(s.PagesInputPerSec);
                w.Name("networkSentBytesPerSec").Value(s.NetworkSentBytesPerSec);
                // PVS service object, written per sample when it was read that tick.
                if (s.Pvs != null)
                {
                    // Written only when the sample has PVS data. ReadServer tests the key with
                    // IsNull and leaves Pvs unset when it is missing.
                    w.Name("pvs").BeginObject();
                    w.Name("readsPerSec").Value(s.Pvs.ReadsPerSec);
                    w.Name("secPerRead").Value(s.Pvs.SecPerRead);
                    w.Name("devicesActive").Value(s.Pvs.DevicesActive);
                    w.Name("deviceTimeouts").Value(s.Pvs.DeviceTimeouts);
                    w.EndObject();
                }
                // Per-store readings are a JSON object keyed by the store key of the sample
                // dictionary, not an array. ReadServer walks its Members and uses each name as the
                // dictionary key again.
                w.Name("stores").BeginObject();
                foreach (var kv in s.Stores)
                {
                    w.Name(kv.Key).BeginObject();
                    w.Name("readBytesPerSec").Value(kv.Value.ReadBytesPerSec);
                    w.Name("readsPerSec").Value(kv.Value.ReadsPerSec);
                    w.Name("avgSecPerRead").Value(kv.Value.AvgSecPerRead);
                    w.Name("instanceAbsent").Value(kv.Value.InstanceAbsent);
                    w.EndObject();
                }
                w.EndObject();
                // Closes the sample object. The stores object above has already been closed.
                w.EndObject();
            }
            w.EndArray();

            // Closes the server object opened at the start of this method.
            w.EndObject();
        }

        /// <summary>
        /// Reads a measurement file back. Throws <see cref="ReadException"/> for content
        /// that is not JSON, not a measurement of this tool, or older than
        /// <see cref="MinimumReadableSchema"/>.
        /// </summary>
        public static LoadedRun Deserialize(string json)
        {
            JsonValue root;
            try
            {
                root = JsonValue.Parse(json);
            }
            catch (FormatException ex)
            {
                // A parse failure becomes NotJson with found schema 0. ReadException derives from
                // FormatException, so callers that catch FormatException still catch it.
                throw new ReadException(ReadFailure.NotJson, ex.Message, 0, ex);
            }

            // The kind test comes first, so non-object roots such as arrays or bare numbers are
            // rejected before any lookup by name. The marker comparison is exact and
            // case-sensitive.
            if (root.Type != JsonValue.Kind.Object || root["tool"].AsString() != "PVS RAM Health Check")
                throw new ReadException(ReadFailure.NotAMeasurement, "Missing or wrong \"tool\" marker.");

            // A missing or non-integer schemaVersion becomes 0, which is below
            // MinimumReadableSchema. For example, a file with schemaVersion 1 is rejected with
            // "Schema 1 is older than the minimum 2." and FoundSchema 1.
            int schema = root["schemaVersion"].AsInt().GetValueOrDefault();
            if (schema < MinimumReadableSchema)
                throw new ReadException(ReadFailure.SchemaTooOld,
                    "Schema " + schema + " is older than the minimum " + MinimumReadableSchema + ".", schema);

            // Options start from MeasurementOptions defaults. Only positive stored values replace
            // them, so a missing, zero or negative duration keeps the default.
            var options = new MeasurementOptions();
            var o = root["options"];
            double? duration = o["durationSeconds"].AsDouble();
            double? interval = o["intervalSeconds"].AsDouble();
            if (duration.HasValue && duration.Value > 0)
                options.Duration = TimeSpan.FromSeconds(duration.Value);
            if (interval.HasValue && interval.Value > 0)
                options.Interval = TimeSpan.FromSeconds(interval.Value);

            // A missing start or finish time becomes default(DateTime).
            var run = new MeasurementRun
            {
                StartedAt = root["startedAt"].AsDate().GetValueOrDefault(),
                FinishedAt = root["finishedAt"].AsDate().GetValueOrDefault(),
                Options = options,
            };
            // Results are added in file order, with one ReadServer call per element of the servers
            // array.
            foreach (var s in root["servers"].Items)
                run.Results.Add(ReadServer(s));

            // ReadFarm receives whatever root["farm"] yields, including the null value of an
            // absent section.
            return new LoadedRun
            {
                Run = run,
                Farm = ReadFarm(root["farm"]),
                ToolVersion = root["toolVersion"].AsString(),
                SchemaVersion = schema,
            };
        }

        /// <summary>
        /// Rebuilds the farm section. Entries with missing numbers get 0 where the target property
        /// is a plain int, and null where it is nullable.
        /// </summary>
        private static FarmInfo ReadFarm(JsonValue f)
        {
            // Serialize leaves out the farm section when there are neither farm servers nor
            // stores. This is the case where that section is missing.
            if (f.IsNull) return null;

            // A null name becomes "", mirroring Serialize, which writes an empty name as null.
            var farm = new FarmInfo
            {
                Name = f["name"].AsString() ?? "",
                DeviceFetchMode = f["deviceFetchMode"].AsString(),
                DeviceWaitMs = f["deviceWaitMs"].AsInt().GetValueOrDefault(),
                LoadMs = f["loadMs"].AsInt().GetValueOrDefault(),
            };

            foreach (var sv in f["servers"].Items)
            {
                var s = new FarmServer
                {
                    Name = sv["name"].AsString(),
                    Fqdn = sv["fqdn"].AsString(),
                    Site = sv["site"].AsString(),
                    FirstPort = sv["firstPort"].AsInt().GetValueOrDefault(),
                    LastPort = sv["lastPort"].AsInt().GetValueOrDefault(),
                    ThreadsPerPort = sv["threadsPerPort"].AsInt().GetValueOrDefault(),
                    DeviceCount = sv["deviceCount"].AsInt(),
                    StatusRaw = sv["statusRaw"].AsString(),
                };
                // A port-load entry missing either number is skipped. If the same port appears
                // twice, the later entry wins.
                foreach (var pl in sv["portLoad"].Items)
                {
                    int? port = pl["port"].AsInt();
                    int? devices = pl["devices"].AsInt();
                    if (port.HasValue && devices.HasValue)
                        s.PortLoad[port.Value] = devices.Value;
                }
                // Device fields follow the same rule: absent integers become 0 and absent strings
                // stay null.
                foreach (var d in sv["devices"].Items)
                {
                    s.Devices.Add(new FarmDevice
                    {
                        Name = d["name"].AsString(),
                        Port = d["port"].AsInt().GetValueOrDefault(),
                        Retries = d["retries"].AsInt().GetValueOrDefault(),
                        Disk = d["disk"].AsString(),
                    });
                }
                // The server is added only after its port loads and devices are filled in.
                farm.Servers.Add(s);
            }

            foreach (var st in f["stores"].Items)
            {
                var store = new FarmStore
                {
                    Name = st["name"].AsString(),
                    DefaultPath = st["defaultPath"].AsString(),
                    VDiskCount = st["vDiskCount"].AsInt(),
                };
                // Blank or non-string entries are skipped, so Servers never holds an empty name.
                foreach (var sv in st["servers"].Items)
                {
                    string name = sv.AsString();
                    if (!string.IsNullOrWhiteSpace(name))
                        store.Servers.Add(name);
                }
                // An override with a blank server name is dropped, while a missing path is kept as
                // a null value under its server.
                foreach (var sp in st["serverPaths"].Items)
                {
                    string server = sp["server"].AsString();
                    if (!string.IsNullOrWhiteSpace(server))
                        store.ServerPaths[server] = sp["path"].AsString();
                }
                // Disk numbers stay nullable, so an unknown cache size is not mistaken for 0 MB.
                foreach (var disk in st["disks"].Items)
                {
                    store.Disks.Add(new FarmDisk
                    {
                        Name = disk["name"].AsString(),
                        WriteCacheType = disk["writeCacheType"].AsInt(),
                        WriteCacheSizeMb = disk["writeCacheSizeMb"].AsInt(),
                        ActiveDevices = disk["activeDevices"].AsInt(),
                    });
                }
                // The store is added only after its servers, paths and disks are filled in.
                farm.Stores.Add(store);
            }

            // A section that is present but holds no servers and no stores still yields null. This
            // matches the condition Serialize uses to write the section.
            if (farm.Servers.Count <= 0 && farm.Stores.Count <= 0) return null;
            return farm;
        }

        /// <summary>
        /// Rebuilds one server result. Each field either falls back to a fixed default (0, false,
        /// Completed, Unassessed, NoStatement) or stays null, depending on whether the target
        /// property is nullable. Note that FinishedAt stays nullable here, while the run-level
        /// finish time does not.
        /// </summary>
        private static ServerResult ReadServer(JsonValue s)
        {
            // StandbyBreakdownAvailable is the one flag that defaults to true when it is absent.
            var r = new ServerResult
            {
                ComputerName = s["name"].AsString(),
                Status = s["status"].AsEnum<ResultStatus>(ResultStatus.Completed),
                FailureCode = s["failureCode"].AsEnum<FailureCode>(FailureCode.None),
                FailureDetail = s["failureDetail"].AsString(),
                Verdict = s["verdict"].AsEnum<Verdict>(Verdict.Unassessed),
                ReserveVerdict = s["reserveVerdict"].AsEnum<Verdict>(Verdict.Unassessed),
                CoverageVerdict = s["coverageVerdict"].AsEnum<Verdict>(Verdict.Unassessed),
                Provisional = s["provisional"].AsBool().GetValueOrDefault(),
                Recommendation = s["recommendation"].AsEnum<Recommendation>(Recommendation.None),
                RamVerdict = s["ramVerdict"].AsEnum<RamVerdict>(RamVerdict.NoStatement),
                OsCaption = s["os"].AsString(),
                OsVersion = s["osVersion"].AsString(),
                SystemDrive = s["systemDrive"].AsString(),
                TotalPhysicalMemory = s["totalPhysicalMemoryBytes"].AsULong().GetValueOrDefault(),
                LogicalProcessors = s["logicalProcessors"].AsInt().GetValueOrDefault(),
                StartedAt = s["startedAt"].AsDate().GetValueOrDefault(),
                FinishedAt = s["finishedAt"].AsDate(),
                PlannedSamples = s["plannedSamples"].AsInt().GetValueOrDefault(),
                StandbyBreakdownAvailable = s["standbyBreakdownAvailable"].AsBool().GetValueOrDefault(true),
                PvsStreamServiceRunning = s["pvsStreamServiceRunning"].AsBool(),
                CacheTurnover = s["cacheTurnover"].AsDouble(),
                StoreReadTrend = s["storeReadTrend"].AsDouble(),
                NetworkAdapter = s["networkAdapter"].AsString(),
                MeanNetworkSentBytesPerSec = s["meanNetworkSentBytesPerSec"].AsDouble(),
                NetworkSentBytesInWindow = s["networkSentBytesInWindow"].AsDouble(),
            };

            // Uptime is set only when a value was stored, which keeps the null written for an
            // unknown uptime.
            double? uptime = s["uptimeSeconds"].AsDouble();
            if (uptime.HasValue)
                r.Uptime = TimeSpan.FromSeconds(uptime.Value);

            // Roles and memory managers are copied as strings in file order, and absent arrays
            // leave both lists empty.
            foreach (var role in s["nonDedicatedRoles"].Items) r.NonDedicatedRoles.Add(role.AsString());
            foreach (var b in s["memoryManagers"].Items) r.MemoryManagers.Add(b.AsString());

            // When "means" itself is absent, every mean below reads as null.
            var means = s["means"];
            r.MeanAvailableBytes = means["availableBytes"].AsULong();
            r.MeanModifiedPageListBytes = means["modifiedPageListBytes"].AsULong();
            r.MeanStandbyNormalBytes = means["standbyNormalPriorityBytes"].AsULong();
            r.MeanStandbyReserveBytes = means["standbyReserveBytes"].AsULong();
            r.MeanCacheBytes = means["cacheBytes"].AsULong();
            r.MeanStandbyCacheLifetimeSeconds = means["standbyCacheLifetimeSeconds"].AsDouble();
            r.MeanPagesInputPerSec = means["pagesInputPerSec"].AsDouble();
            r.PagesInputVariation = means["pagesInputVariation"].AsDouble();

            // Store entries are rebuilt in file order, apart from the ones skipped for a blank
            // path.
            foreach (var st in s["stores"].Items)
            {
                string path = st["path"].AsString();
                if (string.IsNullOrWhiteSpace(path)) continue;

                // Entries that AsInt yields no value for are dropped. For example, an array
                // holding 1, null and 4 becomes {1, 4}.
                int[] writeCacheTypes = st["writeCacheTypes"].Items
                    .Select(x => x.AsInt())
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .ToArray();

                // FromFarm falls back to false, and the vDisk counts stay nullable, as they were
                // written.
                r.Stores.Add(new StoreResult
                {
                    Spec = new StoreSpec(path, st["storeName"].AsString(), st["vDiskCount"].AsInt(),
                        st["fromFarm"].AsBool().GetValueOrDefault(), st["activeVDiskCount"].AsInt(),
                        writeCacheTypes),
                    State = st["state"].AsEnum<StoreMeasureState>(StoreMeasureState.Measured),
                    CounterInstance = st["counterInstance"].AsString(),
                    DiskIndex = st["diskIndex"].AsInt(),
                    SharesDiskWithOs = st["sharesDiskWithOs"].AsBool().GetValueOrDefault(),
                    MeanReadBytesPerSec = st["meanReadBytesPerSec"].AsDouble(),
                    MeanAvgSecPerRead = st["meanAvgSecPerRead"].AsDouble(),
                    AbsentIntervals = st["absentIntervals"].AsInt().GetValueOrDefault(),
                    CoverageVerdict = st["coverageVerdict"].AsEnum<Verdict>(Verdict.Unassessed),
                    ReadBytesInWindow = st["readBytesInWindow"].AsDouble(),
                    QuietSampleShare = st["quietSampleShare"].AsDouble(),
                });
            }

            // Notes are restored only when their code parses. An empty code or an unknown name is
            // skipped without error.
            foreach (var n in s["notes"].Items)
            {
                string code = n["code"].AsString();
                NoteCode noteCode;
                // The generic Enum.TryParse used here compares names case-sensitively, so the
                // names must match exactly as Serialize wrote them.
                if (!string.IsNullOrEmpty(code) && Enum.TryParse(code, out noteCode))
                    r.Notes.Add(new Note(noteCode, n["args"].Items.Select(a => a.AsString()).ToArray()));
            }

            // Each sample restores its byte counters with 0 as the fallback. The lifetime, network
            // rate and PVS values stay nullable.
            foreach (var t in s["samples"].Items)
            {
                var sample = new Sample
                {
                    Timestamp = t["t"].AsDate().GetValueOrDefault(),
                    IntervalSeconds = t["intervalSeconds"].AsDouble().GetValueOrDefault(),
                    AvailableBytes = t["availableBytes"].AsULong().GetValueOrDefault(),
                    CacheBytes = t["cacheBytes"].AsULong().GetValueOrDefault(),
                    StandbyCacheNormalPriorityBytes = t["standbyNormalPriorityBytes"].AsULong().GetValueOrDefault(),
                    StandbyCacheReserveBytes = t["standbyReserveBytes"].AsULong().GetValueOrDefault(),
                    StandbyCacheCoreBytes = t["standbyCoreBytes"].AsULong().GetValueOrDefault(),
                    ModifiedPageListBytes = t["modifiedPageListBytes"].AsULong().GetValueOrDefault(),
                    StandbyCacheLifetimeSeconds = t["standbyCacheLifetimeSeconds"].AsULong(),
                    PagesInputPerSec = t["pagesInputPerSec"].AsDouble().GetValueOrDefault(),
                    NetworkSentBytesPerSec = t["networkSentBytesPerSec"].AsDouble(),
                };

                // The PVS values of a sample are read only when the key holds a value. ReadsPerSec
                // falls back to 0 and the rest stay nullable.
                var pvs = t["pvs"];
                if (!pvs.IsNull)
                {
                    sample.Pvs = new PvsSample
                    {
                        ReadsPerSec = pvs["readsPerSec"].AsDouble().GetValueOrDefault(),
                        SecPerRead = pvs["secPerRead"].AsDouble(),
                        DevicesActive = pvs["devicesActive"].AsULong(),
                        DeviceTimeouts = pvs["deviceTimeouts"].AsULong(),
                    };
                }

                // Each member name becomes the key in sample.Stores, which restores the keyed
                // layout Serialize wrote.
                foreach (var kv in t["stores"].Members)
                {
                    sample.Stores[kv.Key] = new StoreSample
                    {
                        ReadBytesPerSec = kv.Value["readBytesPerSec"].AsDouble().GetValueOrDefault(),
                        ReadsPerSec = kv.Value["readsPerSec"].AsDouble(),
                        AvgSecPerRead = kv.Value["avgSecPerRead"].AsDouble(),
                        InstanceAbsent = kv.Value["instanceAbsent"].AsBool().GetValueOrDefault(),
                    };
                }
                // The sample is added only after its PVS and store readings are filled in.
                r.Samples.Add(sample);
            }

            // Files without a recorded cache mean get it from the samples.
            if (r.MeanCacheBytes == null && r.Samples.Count > 0 && r.Samples.Any(x => x.CacheBytes != 0))
                r.MeanCacheBytes = (ulong)r.Samples.Average(x => (double)x.CacheBytes);

            // At this point MeanCacheBytes is the stored mean, or the average of the samples when
            // no mean was stored. For example, samples of 100 and 300 bytes give 200, while
            // samples that are all 0 leave it null.
            return r;
        }

        /// <summary>Result of reading the measurement file back.</summary>
        public sealed class LoadedRun
        {
            /// <summary>The measurement reconstructed from the file.</summary>
            public MeasurementRun Run;
            /// <summary>
            /// Farm configuration, or null when the file records no servers and no
            /// stores.
            /// </summary>
            public FarmInfo Farm;
            /// <summary>Version string of the engine that wrote the file.</summary>
            public string ToolVersion;
            /// <summary>Schema of the file, so a caller can see it is older.</summary>
            public int SchemaVersion;
            /// <summary>True for files older than the current schema: fields added since
            /// then read back as not measured, not as zero.</summary>
            public bool Partial => SchemaVersion < ResultJson.SchemaVersion;
        }

        /// <summary>Why a file was rejected, so the viewer can say whether re-running
        /// could help.</summary>
        public enum ReadFailure
        {
            /// <summary>The content is not parseable JSON at all.</summary>
            NotJson,
            /// <summary>Valid JSON, but not a measurement of this tool.</summary>
            NotAMeasurement,
            /// <summary>Older than the minimum readable schema: re-running produces a
            /// current file right away.</summary>
            SchemaTooOld,
        }

        /// <summary>Thrown for any content that cannot count as a measurement - the
        /// viewer shows <see cref="Reason"/> instead of guessing.</summary>
        public sealed class ReadException : FormatException
        {
            /// <summary>
            /// Lets the viewer choose its message without parsing the exception text.
            /// </summary>
            public ReadFailure Reason { get; }
            /// <summary>Schema found in the file; 0 if it was not present.</summary>
            public int FoundSchema { get; }
            /// <summary>
            /// The detail text becomes the exception Message. foundSchema is only set for
            /// SchemaTooOld and is 0 otherwise.
            /// </summary>
            public ReadException(ReadFailure reason, string detail, int foundSchema = 0,
                Exception inner = null) : base(detail, inner)
            {
                // Reason and FoundSchema are set once here and are read-only afterwards.
                Reason = reason;
                FoundSchema = foundSchema;
            }
        }
    }
}
