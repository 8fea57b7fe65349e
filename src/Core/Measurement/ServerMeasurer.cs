/*
 * Measures one Windows server through WMI performance classes. MeasureAsync opens a session
 * through the injected connect function, reads OS, hardware and running-service facts, and checks
 * that the memory counter class exists. ResolveStores then maps each configured store to a disk or
 * SMB counter instance. The sample loop takes a baseline snapshot and then one snapshot per
 * interval, and BuildSample and its helpers turn each consecutive pair into a Sample by
 * differencing raw counters over the elapsed counter time. Finish settles pending SMB stores,
 * averages the samples into the ServerResult and elects one network adapter. Failures and
 * cancellation during connecting, querying and sampling also end in a returned ServerResult with
 * notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PvsRamHealthCheck.Core.Cim;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Measurement
{
    /// <summary>
    /// One server's run: connect, resolve stores (once), take the
    /// N samples at the interval, return the ServerResult. No retry;
    /// a single box failure is a failed result, the run is not aborted. All WMI, all
    /// polling, no targets against more than one box.
    /// </summary>
    public sealed class ServerMeasurer
    {
        /// <summary>
        /// Memory is the only class whose absence fails the run, checked in MeasureAsync. The disk,
        /// SMB and NIC classes are probed during store resolution and queried only when present.
        /// </summary>
        public const string MemoryClass = "Win32_PerfRawData_PerfOS_Memory";
        public const string PhysicalDiskClass = "Win32_PerfRawData_PerfDisk_PhysicalDisk";
        public const string SmbClientSharesClass = "Win32_PerfRawData_Counters_SMBClientShares";
        public const string NetworkInterfaceClass = "Win32_PerfRawData_Tcpip_NetworkInterface";

        /// <summary>The Hyper-V Dynamic Memory integration service — a "memory manager".</summary>
        public const string HyperVDynamicMemoryClass = "Win32_PerfRawData_Counters_HyperVDynamicMemoryIntegrationService";
        /// <summary>
        /// Added to MemoryManagers when the Hyper-V class exists and returns at least one instance,
        /// next to names matched from running services.
        /// </summary>
        public const string HyperVDynamicMemoryLabel = "Hyper-V Dynamic Memory (active)";

        // Citrix PVS Stream Process provider class — name differs by version; try in order.
        public static readonly string[] PvsStreamProcessClasses = new[]
        {
            "Win32_PerfRawData_CitrixPVSStreamProcessProvider_CitrixPVSStreamProcess",
            "Win32_PerfRawData_CitrixPvsStreamProcess_CitrixPVSStreamProcess",
            "Win32_PerfRawData_CitrixPVSStreamProcess_CitrixPVSStreamProcess",
        };

        // Field-name variants across Citrix versions.
        private static readonly string[] PvsReadOpsFields = { "PVSReadOperationsPers", "PVSReadOperationsPersec" };
        /// <summary>
        /// The timer and its base are looked up separately, each taking the first variant present
        /// on the row. BuildPvsSample needs both values from both snapshots before it sets
        /// SecPerRead.
        /// </summary>
        private static readonly string[] PvsSecPerReadFields = { "PVSSecsPerReadOperation", "PVSSecsReadOperation" };
        private static readonly string[] PvsSecPerReadBaseFields = { "PVSSecsPerReadOperation_Base", "PVSSecsReadOperation_Base" };

        /// <summary>
        /// Checked once, on the baseline snapshot. Any missing name throws
        /// CounterFieldsMissingException, which MeasureAsync reports as
        /// MemoryCountersNotRegistered.
        /// </summary>
        private static readonly string[] RequiredMemoryFields =
            { "AvailableBytes", "ModifiedPageListBytes", "PagesInputPersec", "Timestamp_PerfTime", "Frequency_PerfTime" };
        /// <summary>
        /// Each absent field clears StandbyBreakdownAvailable and adds its own note. Samples then
        /// carry 0 for that field.
        /// </summary>
        private static readonly string[] OptionalMemoryFields =
            { "CacheBytes", "StandbyCacheNormalPriorityBytes", "StandbyCacheReserveBytes", "StandbyCacheCoreBytes" };

        /// <summary>
        /// With the check in SampleLoopAsync, three failed snapshots in a row end the run, and so
        /// does a sixth skipped interval in total. For example, isolated failures at intervals 2,
        /// 4, 6, 8 and 10 are tolerated, and the next failure is not. The consecutive test runs
        /// first and short-circuits, so the third failure in a row throws without being added to
        /// the total.
        /// </summary>
        private const int MaxConsecutiveQueryFailures = 3;
        private const int MaxTotalSkippedIntervals = 5;

        /// <summary>
        /// Receives the computer name and the connect timeout and runs on a thread-pool thread. Any
        /// exception from it other than CimConnectException is reported as Unreachable.
        /// </summary>
        private readonly Func<string, TimeSpan, ICimQuery> _connect;
        /// <summary>
        /// Awaited once before every snapshot after the baseline, including snapshots that then
        /// fail and are skipped.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <param name="connect">Opens (or fails) the CIM session; injected so tests need no WMI.</param>
        /// <param name="delay">Injected so tests run fast; defaults to Task.Delay.</param>
        public ServerMeasurer(
            Func<string, TimeSpan, ICimQuery> connect,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            _connect = connect ?? throw new ArgumentNullException(nameof(connect));
            // The default honours the token, so cancellation ends the wait with
            // OperationCanceledException, which MeasureAsync turns into a Cancelled result.
            _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        }

        /// <summary>
        /// Failures while connecting, querying or sampling come back as a ServerResult with Status
        /// Failed or Cancelled, not as exceptions.
        /// </summary>
        public async Task<ServerResult> MeasureAsync(
            ServerTarget target, MeasurementOptions options, IProgress<MeasurementProgress>? progress, CancellationToken ct)
        {
            // Runs before the result exists and outside any try, so anything it throws reaches the
            // caller.
            options.Validate();
            var r = new ServerResult
            {
                ComputerName = target.ComputerName,
                StartedAt = DateTimeOffset.Now,
                PlannedSamples = options.SampleCount,
            };
            Report(progress, r, ProgressStage.Connecting);

            ICimQuery cim = null;
            try
            {
                // Connecting may block up to ConnectTimeout, so it runs on the thread pool. The
                // token only stops the task from starting, which is why the next line checks again
                // for a cancellation that arrived while connecting.
                cim = await Task.Run(() => _connect(target.ComputerName, options.ConnectTimeout), ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
            catch (CimConnectException e) { return Fail(r, e.Code, e.Message, progress); }
            // A session that opened before the cancellation was seen is released here.
            catch (OperationCanceledException) { cim?.Dispose(); return Cancel(r, progress); }
            catch (Exception e) { return Fail(r, FailureCode.Unreachable, e.Message, progress); }

            // Disposes the session on every exit from the block, including the early returns
            // through Fail and Cancel.
            using (cim)
            {
                try
                {
                    // Must run before ResolveStores, because it sets SystemDrive, which resolution
                    // uses to find the OS disk.
                    await Task.Run(() => ReadStaticInfo(cim, r), ct).ConfigureAwait(false);

                    // Checked after the static info is read, so a failed result still carries the
                    // OS and service details.
                    if (!cim.ClassExists(MemoryClass))
                    {
                        return Fail(r, FailureCode.MemoryCountersNotRegistered,
                            $"{MemoryClass} not present in root\\cimv2", progress);
                    }

                    Report(progress, r, ProgressStage.Resolving);
                    // Resolution runs once. The plan it returns decides which classes every later
                    // snapshot queries.
                    var plan = await Task.Run(() => ResolveStores(cim, target, r), ct).ConfigureAwait(false);

                    await SampleLoopAsync(cim, r, plan, options, progress, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return Cancel(r, progress); }
                catch (CimConnectException e) { return Fail(r, e.Code, e.Message, progress); }
                catch (CounterFieldsMissingException e)
                { return Fail(r, FailureCode.MemoryCountersNotRegistered, e.Message, progress); }
                catch (Exception e) { return Fail(r, FailureCode.QueryError, e.Message, progress); }
            }

            // Reached only when the sample loop has collected every planned sample without
            // throwing.
            r.Status = ResultStatus.Completed;
            Finish(r);
            Report(progress, r, ProgressStage.Finished);
            return r;
        }

        // ---------------------------------------------------------------- static info

        private static void ReadStaticInfo(ICimQuery cim, ServerResult r)
        {
            // Only the first instance is used. If the query returns none, the OS fields and
            // SystemDrive stay unset.
            var os = cim.Query("Win32_OperatingSystem").FirstOrDefault();
            if (os != null)
            {
                r.OsCaption = os.GetString("Caption");
                r.OsVersion = os.GetString("Version");
                r.SystemDrive = os.GetString("SystemDrive");
                var boot = os.TryGetDateTime("LastBootUpTime");
                if (boot.HasValue)
                {
                    var up = DateTime.Now - boot.Value;   // server-local now
                    if (up > TimeSpan.Zero) r.Uptime = up; // pre-boot-window guard → left null
                }
            }
            var cs = cim.Query("Win32_ComputerSystem").FirstOrDefault();
            if (cs != null)
            {
                // A missing value becomes 0, not null.
                r.TotalPhysicalMemory = cs.TryGetUInt64("TotalPhysicalMemory") ?? 0;
                r.LogicalProcessors = (int)(cs.TryGetUInt64("NumberOfLogicalProcessors") ?? 0);
            }
            // Called last. Its errors other than lost connections are swallowed inside it.
            ReadServices(cim, r);
        }

        private static void ReadServices(ICimQuery cim, ServerResult r)
        {
            List<(string Name, string DisplayName)> services;
            try
            {
                // CimConnectException is rethrown, so a lost session still fails the run. Any
                // other error leaves PvsStreamServiceRunning null and skips the role and
                // memory-manager checks.
                services = cim.Query("Win32_Service", "State='Running'")   // server-side WQL filter
                    .Select(x => (x.GetString("Name"), x.GetString("DisplayName"))).ToList();
            }
            catch (CimConnectException) { throw; }
            catch (Exception)
            {
                // The service list is context, never worth failing the measurement for.
                r.PvsStreamServiceRunning = null;
                return;
            }

            // The note is added only for an explicit false, not when the result is null.
            r.PvsStreamServiceRunning = KnownServices.HasPvsStreamService(services);
            if (r.PvsStreamServiceRunning == false)
                r.Notes.Add(new Note(NoteCode.PvsStreamServiceNotRunning));

            r.NonDedicatedRoles.AddRange(KnownServices.MatchRoles(services));
            if (r.NonDedicatedRoles.Count > 0)
                r.Notes.Add(new Note(NoteCode.NonDedicatedRole, string.Join(", ", r.NonDedicatedRoles)));

            r.MemoryManagers.AddRange(KnownServices.MatchMemoryManagers(services));
            // Checked even when no service matched, so a VM with only Dynamic Memory still gets
            // the memory-management note.
            if (HasActiveHyperVDynamicMemory(cim))
                r.MemoryManagers.Add(HyperVDynamicMemoryLabel);
            if (r.MemoryManagers.Count > 0)
                r.Notes.Add(new Note(NoteCode.MemoryManagementSoftware, string.Join(", ", r.MemoryManagers)));
        }

        private static bool HasActiveHyperVDynamicMemory(ICimQuery cim)
        {
            try
            {
                // Both calls sit inside the try, so a failing query counts as no active Dynamic
                // Memory.
                return SafeClassExists(cim, HyperVDynamicMemoryClass)
                    && cim.Query(HyperVDynamicMemoryClass).Count > 0;
            }
            catch { return false; }   // hygiene input, never worth failing for
        }

        // ---------------------------------------------------------------- store resolution

        private static StorePlan ResolveStores(ICimQuery cim, ServerTarget target, ServerResult r)
        {
            // NIC availability is probed before the no-store return, so network throughput is
            // sampled even when no store is configured.
            var plan = new StorePlan();

            // NIC — counters registered with the network, so a farm
            // server has them without a measured store.
            plan.NicClassAvailable = SafeClassExists(cim, NetworkInterfaceClass);

            // This path returns before PvsClass is resolved, so snapshots then query only memory
            // and, if present, NICs.
            if (target.Stores.Count == 0)
            {
                r.Notes.Add(new Note(NoteCode.NoStoreConfigured));
                return plan;
            }

            // These use ClassExists directly, not SafeClassExists, so an exception here propagates
            // and MeasureAsync reports QueryError. Each class is probed only when a store of the
            // matching kind exists.
            plan.DiskClassAvailable = target.Stores.Any(s => s.Kind == StoreKind.Local)
                && cim.ClassExists(PhysicalDiskClass);
            plan.SmbClassAvailable = target.Stores.Any(s => s.Kind == StoreKind.Unc)
                && cim.ClassExists(SmbClientSharesClass);
            // Takes the first class name in the list that exists. Null disables PVS sampling.
            plan.PvsClass = PvsStreamProcessClasses.FirstOrDefault(c => SafeClassExists(cim, c));

            // The instance names are read once here for mapping local stores. SMB names are read
            // again from every snapshot in BuildSample.
            var diskInstances = plan.DiskClassAvailable
                ? cim.Query(PhysicalDiskClass).Select(x => x.GetString("Name")).ToList()
                : new List<string?>();
            var smbInstances = plan.SmbClassAvailable
                ? cim.Query(SmbClientSharesClass).Select(x => x.GetString("Name")).ToList()
                : new List<string?>();

            // Set only when SystemDrive is known and the disk class exists. Otherwise no store is
            // flagged as sharing the OS disk.
            int? osDiskIndex = null;
            if (!string.IsNullOrEmpty(r.SystemDrive) && plan.DiskClassAvailable)
                osDiskIndex = StoreResolver.DiskIndexForDrive(cim, r.SystemDrive!);

            foreach (var spec in target.Stores)
            {
                // Added to r.Stores before any check, so a store that fails resolution still
                // appears, left NotMeasurable with a note naming the reason.
                var sr = new StoreResult { Spec = spec, State = StoreMeasureState.NotMeasurable };
                r.Stores.Add(sr);

                if (spec.Kind == StoreKind.Local)
                {
                    var letter = StoreResolver.DriveLetterOf(spec.Path);
                    // A path with no drive letter and a missing disk class both end here with the
                    // same note.
                    if (letter == null || !plan.DiskClassAvailable)
                    {
                        r.Notes.Add(new Note(NoteCode.StoreNotMeasurableNoDiskMapping, spec.Path));
                        continue;
                    }

                    // Null means the letter has no volume on this server, which is a different
                    // note from an unmappable instance.
                    var diskNumber = StoreResolver.DiskIndexForDrive(cim, letter);
                    if (diskNumber == null)
                    {
                        r.Notes.Add(new Note(NoteCode.StoreVolumeMissingOnServer, spec.Path, letter));
                        continue;
                    }

                    // Finds the counter instance name for the disk number in the list read above.
                    var instance = StoreResolver.FindPhysicalDiskInstance(diskInstances, diskNumber.Value);
                    if (instance == null)
                    {
                        r.Notes.Add(new Note(NoteCode.StoreNotMeasurableUnparsableInstance,
                            spec.Path, diskNumber.Value.ToString()));
                        continue;
                    }

                    // A local store becomes Measured only here, and only then joins LocalStores,
                    // which TakeSnapshot and BuildSample iterate.
                    sr.DiskIndex = diskNumber;
                    sr.CounterInstance = instance;
                    sr.State = StoreMeasureState.Measured;
                    // True only when both disk numbers are known and equal.
                    sr.SharesDiskWithOs = osDiskIndex.HasValue && osDiskIndex.Value == diskNumber.Value;
                    if (sr.SharesDiskWithOs)
                        r.Notes.Add(new Note(NoteCode.StoreOnOsDisk, spec.Path));
                    plan.LocalStores.Add(sr);
                }
                else
                {
                    // Without the SMB class no UNC store can be sampled, so each one is marked
                    // NotMeasurable up front.
                    if (!plan.SmbClassAvailable)
                    {
                        r.Notes.Add(new Note(NoteCode.StoreNotMeasurableSmbCountersMissing, spec.Path));
                        continue;
                    }
                    // Only the UNC form is validated here; the split parts are discarded.
                    if (!StoreResolver.TrySplitUnc(spec.Path, out _, out _))
                    {
                        r.Notes.Add(new Note(NoteCode.StoreNotMeasurableNoSmbInstance, spec.Path));
                        continue;
                    }
                    // Farm SMB stores are resolved after the settle pass: the share only
                    // exists once a session is up, and the entry server's isn't even its destination.
                    sr.CounterInstance = StoreResolver.FindSmbInstance(smbInstances, spec.Path);
                    // The instance may still be null at this point. Pending stores are sampled
                    // like the others and settled in Finish.
                    sr.State = StoreMeasureState.Pending;
                    plan.SmbStores.Add(sr);
                }
            }
            return plan;
        }

        /// <summary>
        /// Swallows every exception, so a failing probe counts as an absent class.
        /// </summary>
        private static bool SafeClassExists(ICimQuery cim, string className)
        {
            try { return cim.ClassExists(className); }
            catch { return false; }
        }

        // ---------------------------------------------------------------- sampling

        private static Snapshot TakeSnapshot(ICimQuery cim, StorePlan plan)
        {
            // Taken from the local clock and used as Sample.Timestamp. The rate calculations use
            // the counter timestamps instead.
            var s = new Snapshot { Taken = DateTimeOffset.Now };

            // The memory row is mandatory. If it is missing, inside the loop the interval counts
            // as a failed query, and on the baseline the run fails as QueryError.
            s.Memory = cim.Query(MemoryClass).FirstOrDefault()
                       ?? throw new InvalidOperationException($"{MemoryClass} returned no instance");

            // Disk and SMB queries are not guarded, so their errors fail the whole snapshot. Rows
            // are keyed by Name, ignoring case; a null name becomes an empty key, and a repeated
            // name keeps the last row.
            if (plan.LocalStores.Count > 0)
                foreach (var row in cim.Query(PhysicalDiskClass))
                    s.Disks[row.GetString("Name") ?? ""] = row;

            if (plan.SmbStores.Count > 0)
                foreach (var row in cim.Query(SmbClientSharesClass))
                    s.Smb[row.GetString("Name") ?? ""] = row;

            if (plan.PvsClass != null)
            {
                try { s.Pvs = cim.Query(plan.PvsClass).FirstOrDefault(); }
                catch { s.Pvs = null; }   // Optional: provider may vanish; never fail a sample for it
            }

            // Clearing drops rows added before the error, so a partial NIC list is never compared.
            if (plan.NicClassAvailable)
            {
                try
                {
                    foreach (var row in cim.Query(NetworkInterfaceClass))
                        s.Nics[row.GetString("Name") ?? ""] = row;
                }
                catch { s.Nics.Clear(); }   // Optional: never fail a sample for it
            }
            return s;
        }

        private async Task SampleLoopAsync(
            ICimQuery cim, ServerResult r, StorePlan plan, MeasurementOptions options,
            IProgress<MeasurementProgress>? progress, CancellationToken ct)
        {
            // The baseline is outside the skip logic, so its failure ends the run. N samples need
            // N+1 successful snapshots; for example, 10 samples take 11 snapshots and at least 10
            // delays.
            Snapshot prev = await Task.Run(() => TakeSnapshot(cim, plan), ct).ConfigureAwait(false);
            // Field presence is checked on the baseline only.
            CheckMemoryFields(prev.Memory, r);

            int consecutiveFailures = 0, skippedTotal = 0;
            Report(progress, r, ProgressStage.Sampling);

            // Skipped intervals add no sample, so each skip adds one more interval before the
            // planned count is reached.
            while (r.Samples.Count < r.PlannedSamples)
            {
                await _delay(options.Interval, ct).ConfigureAwait(false);

                Snapshot now;
                try
                {
                    now = await Task.Run(() => TakeSnapshot(cim, plan), ct).ConfigureAwait(false);
                    consecutiveFailures = 0;
                }
                catch (OperationCanceledException) { throw; }
                catch (CimConnectException) { throw; }
                catch (Exception)   // query failure: skip this interval; never retry the query
                {
                    // The rethrown query error reaches MeasureAsync, which records it as a
                    // QueryError failure.
                    if (++consecutiveFailures >= MaxConsecutiveQueryFailures
                        || ++skippedTotal > MaxTotalSkippedIntervals)
                        throw;
                    continue;
                }

                // prev advances only after a successful snapshot. After a skip, the next sample
                // spans two or more intervals, and its elapsed time comes from the counter
                // timestamps.
                var sample = BuildSample(prev, now, plan);
                r.Samples.Add(sample);
                prev = now;
                Report(progress, r, ProgressStage.Sampling, sample);
            }

            // The note carries the total number of skipped intervals.
            if (skippedTotal > 0)
                r.Notes.Add(new Note(NoteCode.SamplesSkipped, skippedTotal.ToString()));
        }

        /// <summary>Required memory fields absent on this OS → whole-measurement failure; optional
        /// ones absent → the standby breakdown is omitted.</summary>
        private static void CheckMemoryFields(CimRow mem, ServerResult r)
        {
            var missing = RequiredMemoryFields.Where(f => !mem.Has(f)).ToList();
            if (missing.Count > 0)
                throw new CounterFieldsMissingException(
                    "Memory counter fields missing: " + string.Join(", ", missing));

            foreach (var f in OptionalMemoryFields)
            {
                if (mem.Has(f)) continue;
                r.StandbyBreakdownAvailable = false;
                r.Notes.Add(new Note(NoteCode.MemoryCounterFieldMissing, f));
            }
        }

        private static Sample BuildSample(Snapshot prev, Snapshot now, StorePlan plan)
        {
            var pm = prev.Memory;
            var nm = now.Memory;
            // Elapsed time here comes from the memory row. Disk, SMB, NIC and PVS rows each get
            // their own elapsed time from their own timestamps.
            ulong freq = nm.GetUInt64("Frequency_PerfTime");
            double dt = RawCounterMath.ElapsedSeconds(
                nm.GetUInt64("Timestamp_PerfTime"), pm.GetUInt64("Timestamp_PerfTime"), freq);

            var s = new Sample
            {
                Timestamp = now.Taken,
                IntervalSeconds = dt,
                AvailableBytes = nm.GetUInt64("AvailableBytes"),
                ModifiedPageListBytes = nm.GetUInt64("ModifiedPageListBytes"),
                CacheBytes = nm.TryGetUInt64("CacheBytes") ?? 0,
                StandbyCacheNormalPriorityBytes = nm.TryGetUInt64("StandbyCacheNormalPriorityBytes") ?? 0,
                StandbyCacheReserveBytes = nm.TryGetUInt64("StandbyCacheReserveBytes") ?? 0,
                StandbyCacheCoreBytes = nm.TryGetUInt64("StandbyCacheCoreBytes") ?? 0,
                StandbyCacheLifetimeSeconds = nm.TryGetUInt64("LongTermAverageStandbyCacheLifetimes"),
                PagesInputPerSec = RawCounterMath.Rate(nm.GetUInt64("PagesInputPersec"), pm.GetUInt64("PagesInputPersec"), dt),
            };

            foreach (var st in plan.LocalStores)
                AddStoreSample(s, st, prev.Disks, now.Disks,
                    bytesField: "DiskReadBytesPersec", timerField: "AvgDisksecPerRead", timerBaseField: "AvgDisksecPerRead_Base");

            foreach (var st in plan.SmbStores)
            {
                // The share is looked up in the current snapshot on every sample; when no match is
                // found, the previous instance name is kept. AddStoreSample needs the instance in
                // both snapshots, so the interval in which a share first appears is still recorded
                // as absent.
                var resolved = StoreResolver.FindSmbInstance(now.Smb.Keys, st.Spec.Path);
                if (resolved != null) st.CounterInstance = resolved;   // farm SMB store: resolve/re-resolve each scan
                AddStoreSample(s, st, prev.Smb, now.Smb,
                    bytesField: "ReadBytesPersec", timerField: "AvgsecPerRead", timerBaseField: "AvgsecPerRead_Base");
            }

            // Null when PVS data is unavailable for this pair of snapshots.
            s.Pvs = BuildPvsSample(prev.Pvs, now.Pvs);
            AddNetworkSample(s, prev.Nics, now.Nics);
            return s;
        }

        /// <summary>Sent bytes/s per adapter over the interval.</summary>
        private static void AddNetworkSample(Sample s, Dictionary<string, CimRow> prev, Dictionary<string, CimRow> now)
        {
            foreach (var pair in now)
            {
                var name = pair.Key;
                var row = pair.Value;
                // An adapter needs to be in both snapshots and to carry all five values, or it
                // gets no rate for this interval.
                if (!prev.TryGetValue(name, out var p)) continue;
                ulong? freq = row.TryGetUInt64("Frequency_PerfTime");
                ulong? t = row.TryGetUInt64("Timestamp_PerfTime");
                ulong? pt = p.TryGetUInt64("Timestamp_PerfTime");
                ulong? bytes = row.TryGetUInt64("BytesSentPersec");
                ulong? pb = p.TryGetUInt64("BytesSentPersec");
                if (freq == null || t == null || pt == null || bytes == null || pb == null) continue;
                double dt = RawCounterMath.ElapsedSeconds(t.Value, pt.Value, freq.Value);
                // A counter timestamp that did not advance gives this adapter no rate for the
                // interval.
                if (dt <= 0) continue;
                s.NetworkSentByAdapter[name] = RawCounterMath.Rate(bytes.Value, pb.Value, dt);
            }
        }

        private static PvsSample? BuildPvsSample(CimRow? p, CimRow? n)
        {
            // Returns null when either snapshot lacked the PVS row, a timestamp or the frequency
            // is missing, or no counter time elapsed.
            if (p == null || n == null) return null;
            ulong? freq = n.TryGetUInt64("Frequency_PerfTime");
            ulong? t = n.TryGetUInt64("Timestamp_PerfTime");
            ulong? pt = p.TryGetUInt64("Timestamp_PerfTime");
            if (freq == null || t == null || pt == null) return null;
            double dt = RawCounterMath.ElapsedSeconds(t.Value, pt.Value, freq.Value);
            if (dt <= 0) return null;

            // Device counts are copied raw from the current row, not differenced against the
            // previous one.
            var s = new PvsSample
            {
                DevicesActive = n.TryGetUInt64("DeviceCountActive"),
                DeviceTimeouts = n.TryGetUInt64("DeviceCountTimeout"),
            };

            ulong? ops = First(n, PvsReadOpsFields);
            ulong? pOps = First(p, PvsReadOpsFields);
            if (ops != null && pOps != null) s.ReadsPerSec = RawCounterMath.Rate(ops.Value, pOps.Value, dt);

            ulong? spr = First(n, PvsSecPerReadFields);
            ulong? pSpr = First(p, PvsSecPerReadFields);
            ulong? sprB = First(n, PvsSecPerReadBaseFields);
            ulong? pSprB = First(p, PvsSecPerReadBaseFields);
            // All four values must be present. The frequency used is the one from the PVS row
            // itself.
            if (spr != null && pSpr != null && sprB != null && pSprB != null)
                s.SecPerRead = RawCounterMath.AverageTimer(spr.Value, pSpr.Value, sprB.Value, pSprB.Value, freq.Value);

            return s;
        }

        /// <summary>
        /// Returns the first name, in array order, that has a value, so when a row carries several
        /// variants the earlier one wins.
        /// </summary>
        private static ulong? First(CimRow row, string[] names)
        {
            foreach (var n in names)
            {
                var v = row.TryGetUInt64(n);
                if (v != null) return v;
            }
            return null;
        }

        private static void AddStoreSample(
            Sample s, StoreResult st, Dictionary<string, CimRow> prev, Dictionary<string, CimRow> now,
            string bytesField, string timerField, string timerBaseField)
        {
            // A missing instance in either snapshot records an absent interval at 0 bytes/s.
            // Finish counts these in AbsentIntervals and includes them in the read-rate mean.
            if (st.CounterInstance == null || !prev.TryGetValue(st.CounterInstance, out var p) || !now.TryGetValue(st.CounterInstance, out var n))
            {
                s.Stores[st.Spec.Path] = new StoreSample { ReadBytesPerSec = 0, InstanceAbsent = true };
                return;
            }

            ulong freq = n.GetUInt64("Frequency_PerfTime");
            double dt = RawCounterMath.ElapsedSeconds(n.GetUInt64("Timestamp_PerfTime"), p.GetUInt64("Timestamp_PerfTime"), freq);
            var ss = new StoreSample { ReadBytesPerSec = RawCounterMath.Rate(n.GetUInt64(bytesField), p.GetUInt64(bytesField), dt) };

            var t = n.TryGetUInt64(timerField);
            var pt = p.TryGetUInt64(timerField);
            var tb = n.TryGetUInt64(timerBaseField);
            var ptb = p.TryGetUInt64(timerBaseField);
            // Latency and reads per second both need the timer base from both snapshots, and the
            // read rate is the change in the base over dt. Without all four values the sample
            // keeps only the byte rate.
            if (t.HasValue && pt.HasValue && tb.HasValue && ptb.HasValue)
            {
                ss.AvgSecPerRead = RawCounterMath.AverageTimer(t.Value, pt.Value, tb.Value, ptb.Value, freq);
                ss.ReadsPerSec = RawCounterMath.Rate(tb.Value, ptb.Value, dt);
            }
            s.Stores[st.Spec.Path] = ss;
        }

        // ---------------------------------------------------------------- finishing

        private static void Finish(ServerResult r)
        {
            r.FinishedAt = DateTimeOffset.Now;
            // Failed and Cancelled results get Incomplete and no aggregates. Stores still Pending
            // revert to NotMeasurable, with their instance cleared.
            if (r.Status != ResultStatus.Completed)
            {
                r.Verdict = Verdict.Incomplete;
                foreach (var st in r.Stores.Where(x => x.State == StoreMeasureState.Pending))   // never settled
                {
                    st.State = StoreMeasureState.NotMeasurable;
                    st.CounterInstance = null;
                }
                return;
            }

            // On the completed path the means cover every sample. Absent optional standby fields
            // enter them as 0.
            r.MeanAvailableBytes = Statistics.Mean(r.Samples.Select(x => x.AvailableBytes));
            r.MeanModifiedPageListBytes = Statistics.Mean(r.Samples.Select(x => x.ModifiedPageListBytes));
            r.MeanStandbyNormalBytes = Statistics.Mean(r.Samples.Select(x => x.StandbyCacheNormalPriorityBytes));
            r.MeanCacheBytes = Statistics.Mean(r.Samples.Select(x => x.CacheBytes));
            r.MeanStandbyReserveBytes = Statistics.Mean(r.Samples.Select(x => x.StandbyCacheReserveBytes));
            r.MeanStandbyCacheLifetimeSeconds = Statistics.Mean(
                r.Samples.Where(x => x.StandbyCacheLifetimeSeconds != null).Select(x => x.StandbyCacheLifetimeSeconds!.Value));
            r.MeanPagesInputPerSec = Statistics.Mean(r.Samples.Select(x => x.PagesInputPerSec));
            r.PagesInputVariation =
                Statistics.CoefficientOfVariation(r.Samples.Select(x => x.PagesInputPerSec));

            AggregateNetwork(r);

            foreach (var st in r.Stores)
            {
                // Collects this store's entry from each sample; samples without an entry are
                // skipped.
                var samples = r.Samples.Select(x => x.Stores.TryGetValue(st.Spec.Path, out var v) ? v : null)
                                       .Where(v => v != null).Select(v => v!).ToList();

                // An SMB store settles here: with an instance seen in at least one
                // interval it counts as measured; otherwise farm stores are measured without
                // per-store reads, and any other store is not measurable.
                if (st.State == StoreMeasureState.Pending)
                {
                    // A pending store is treated as unmatched when no instance name was ever found
                    // or every interval was absent.
                    if (st.CounterInstance == null || !samples.Any(v => !v.InstanceAbsent))
                    {
                        if (st.Spec.FromFarm)
                        {
                            st.State = StoreMeasureState.Measured;     // no per-store reads — not a shortcoming
                            st.CounterInstance = null;
                            // The pattern is true when the count is null or positive, so a store
                            // known to have no active vDisks adds no note.
                            if (st.Spec.ActiveVDiskCount is not <= 0)    // not counted as zero → explain
                                r.Notes.Add(new Note(NoteCode.StoreSmbNoSessionCountedZero, st.Spec.Path));
                        }
                        else
                        {
                            st.State = StoreMeasureState.NotMeasurable;
                            st.CounterInstance = null;
                            // Removes the store's entries from every sample, so the samples keep
                            // no data for a store that ends NotMeasurable.
                            foreach (var sa in r.Samples)
                                sa.Stores.Remove(st.Spec.Path);
                            r.Notes.Add(new Note(NoteCode.StoreNotMeasurableNoSmbInstance, st.Spec.Path));
                            continue;
                        }
                    }
                    else
                    {
                        st.State = StoreMeasureState.Measured;
                    }
                }
                if (st.State == StoreMeasureState.Measured)
                {
                    // Absent intervals enter this mean with their 0 bytes/s. The latency mean uses
                    // only intervals that had a value.
                    st.MeanReadBytesPerSec = Statistics.Mean(samples.Select(v => v.ReadBytesPerSec));
                    st.MeanAvgSecPerRead =
                        Statistics.Mean(samples.Where(v => v.AvgSecPerRead != null).Select(v => v.AvgSecPerRead!.Value));
                    st.AbsentIntervals = samples.Count(v => v.InstanceAbsent);
                    // The note covers partial absence only; a store absent in every interval gets
                    // no such note.
                    if (st.AbsentIntervals > 0 && st.AbsentIntervals < samples.Count)
                        r.Notes.Add(new Note(NoteCode.StoreInstanceAbsentIntervals,
                            st.Spec.Path, st.AbsentIntervals.ToString(), samples.Count.ToString()));
                }
            }
        }

        /// <summary>
        /// Each adapter's bytes are summed as rate times interval length. For example, A at 1000
        /// B/s over two 5 s intervals totals 10000, and B at 3000 B/s in one 5 s interval totals
        /// 15000, so B is elected. The sample without B then records 0.
        /// </summary>
        private static void AggregateNetwork(ServerResult r)
        {
            // Time integral over the window, on the interval that actually had data.
            var integral = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in r.Samples)
                foreach (var pair in s.NetworkSentByAdapter)
                    integral[pair.Key] = (integral.TryGetValue(pair.Key, out var acc) ? acc : 0) + pair.Value * s.IntervalSeconds;

            if (integral.Count == 0) return;

            // Ties on the total go to the name that sorts first, ignoring case.
            string elected = integral.OrderByDescending(kv => kv.Value)
                                     .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).First().Key;
            var rates = new List<double>();
            foreach (var s in r.Samples)
            {
                // A sample without the elected adapter counts as 0 both in its own
                // NetworkSentBytesPerSec and in the mean.
                double rate = s.NetworkSentByAdapter.TryGetValue(elected, out var v) ? v : 0;
                s.NetworkSentBytesPerSec = rate;
                rates.Add(rate);
            }
            r.NetworkAdapter = elected;
            r.MeanNetworkSentBytesPerSec = Statistics.Mean(rates);
            r.NetworkSentBytesInWindow = integral[elected];
        }

        private static ServerResult Fail(ServerResult r, FailureCode code, string detail, IProgress<MeasurementProgress>? p)
        {
            r.Status = ResultStatus.Failed;
            r.FailureCode = code;
            r.FailureDetail = detail;
            // MemoryCountersNotRegistered and QueryError map to their own notes. Every other
            // failure code becomes a connection-failed note.
            r.Notes.Add(new Note(
                code == FailureCode.MemoryCountersNotRegistered ? NoteCode.MemoryCountersNotRegistered :
                code == FailureCode.QueryError ? NoteCode.QueryFailed : NoteCode.ConnectionFailed, detail));
            // The status is set before Finish, so its non-completed branch applies.
            Finish(r);
            Report(p, r, ProgressStage.Finished);
            return r;
        }

        private static ServerResult Cancel(ServerResult r, IProgress<MeasurementProgress>? p)
        {
            r.Status = ResultStatus.Cancelled;
            // The note records the samples done against the samples planned.
            r.Notes.Add(new Note(NoteCode.Cancelled, r.Samples.Count.ToString(), r.PlannedSamples.ToString()));
            Finish(r);
            Report(p, r, ProgressStage.Finished);
            return r;
        }

        private static void Report(IProgress<MeasurementProgress>? p, ServerResult r, ProgressStage stage, Sample? latest = null)
        {
            // A null reporter is skipped. Exceptions thrown by the reporter are swallowed, so a
            // faulty progress handler cannot fail a measurement.
            if (p == null) return;
            try
            {
                p.Report(new MeasurementProgress
                {
                    ComputerName = r.ComputerName,
                    Stage = stage,
                    SamplesDone = r.Samples.Count,
                    SamplesPlanned = r.PlannedSamples,
                    LatestSample = latest,
                });
            }
            catch { /* progress is best-effort */ }
        }

        /// <summary>
        /// Lets MeasureAsync tell missing memory fields apart from general query errors.
        /// </summary>
        private sealed class CounterFieldsMissingException : Exception
        {
            public CounterFieldsMissingException(string message) : base(message) { }
        }

        /// <summary>
        /// Built once by ResolveStores. Its StoreResult objects are the same ones held in
        /// ServerResult.Stores, so instance names set during sampling appear in the result.
        /// </summary>
        private sealed class StorePlan
        {
            public List<StoreResult> LocalStores = new();
            public List<StoreResult> SmbStores = new();
            public bool DiskClassAvailable, SmbClassAvailable, NicClassAvailable;
            public string? PvsClass;
        }

        /// <summary>
        /// The rows from one poll. BuildSample compares two of these, the previous and the current.
        /// </summary>
        private sealed class Snapshot
        {
            public DateTimeOffset Taken;
            /// <summary>
            /// Never null once TakeSnapshot returns, because a missing memory row throws there.
            /// </summary>
            public CimRow Memory;
            public Dictionary<string, CimRow> Disks = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, CimRow> Smb = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, CimRow> Nics = new(StringComparer.OrdinalIgnoreCase);
            public CimRow? Pvs;
        }
    }
}
