using System;
using System.Collections.Generic;
using System.Linq;

namespace PvsRamHealthCheck.Core.Model
{
    public sealed class ServerResult
    {
        public string ComputerName { get; set; }
        public ResultStatus Status { get; set; }
        public FailureCode FailureCode { get; set; }
        public string FailureDetail { get; set; }

        public string OsCaption { get; set; }
        public string OsVersion { get; set; }
        public string SystemDrive { get; set; }          // for the report's "same disk as the OS" comparison
        /// <summary>
        /// 0 means not read. MemorySplitOf and AvailablePercent then yield null.
        /// </summary>
        public ulong TotalPhysicalMemory { get; set; }
        public int LogicalProcessors { get; set; }
        public TimeSpan? Uptime { get; set; }

        public double? CacheTurnover { get; set; }
        public double? StoreReadTrend { get; set; }
        /// <summary>
        /// The adapter that carried the store traffic, and its mean outbound rate over the window.
        /// </summary>
        public string NetworkAdapter { get; set; }
        public double? MeanNetworkSentBytesPerSec { get; set; }
        /// <summary>
        /// Bytes the adapter put on the wire over the measured span.
        /// </summary>
        public double? NetworkSentBytesInWindow { get; set; }
        /// <summary>Whether the provisioning stream service was running when measured. Null = the service probe failed.</summary>
        public bool? PvsStreamServiceRunning { get; set; }

        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        /// <summary>
        /// The planned count. Samples.Count can end up lower.
        /// </summary>
        public int PlannedSamples { get; set; }

        // ---- measured aggregates (ServerMeasurer) ----
        public ulong? MeanAvailableBytes { get; set; }
        /// <summary>
        /// These means are nullable: null means the counter gave no value in the window, not zero.
        /// TrulyFreeBytes ignores the reserve standby, while MemorySplit.Free subtracts it.
        /// </summary>
        public ulong? MeanModifiedPageListBytes { get; set; }
        public ulong? MeanStandbyNormalBytes { get; set; }
        public ulong? MeanCacheBytes { get; set; }
        /// <summary>
        /// Window mean of Memory\Standby Cache Lifetime (s).
        /// </summary>
        public double? MeanStandbyCacheLifetimeSeconds { get; set; }
        /// <summary>Available bytes minus normal-priority standby bytes, floored at zero.</summary>
        public ulong? TrulyFreeBytes => MeanAvailableBytes == null || MeanStandbyNormalBytes == null ? (ulong?)null :
            MeanAvailableBytes.Value <= MeanStandbyNormalBytes.Value ? 0UL : MeanAvailableBytes.Value - MeanStandbyNormalBytes.Value;
        /// <summary>Cache Bytes plus normal-priority standby bytes.</summary>
        public ulong? EffectiveCacheBytes => MeanCacheBytes == null && MeanStandbyNormalBytes == null ? null :
            (ulong?)((MeanCacheBytes ?? 0) + (MeanStandbyNormalBytes ?? 0));

        /// <summary>
        /// Standby Reserve bytes: not part of EffectiveCacheBytes.
        /// </summary>
        public ulong? MeanStandbyReserveBytes { get; set; }
        public double? MeanPagesInputPerSec { get; set; }

        public double? PagesInputVariation { get; set; }

        // ---- verdict (Assessor) ----
        public Verdict Verdict { get; set; }
        public Verdict ReserveVerdict { get; set; }
        public Verdict CoverageVerdict { get; set; }
        public bool Provisional { get; set; }
        public bool FillInProgress { get; set; }
        public bool CacheHadRoom { get; set; }
        public Recommendation Recommendation { get; set; }
        public PvsRamHealthCheck.Core.Assessment.RamVerdict RamVerdict { get; set; }
        /// <summary>Mean available memory as a percentage of total physical memory.</summary>
        public double? AvailablePercent =>
            MeanAvailableBytes == null || TotalPhysicalMemory == 0 ? (double?)null : 100.0 * (double)MeanAvailableBytes.Value / TotalPhysicalMemory;

        /// <summary>
        /// Sums the measured sample intervals, so it can differ from the planned Duration, and it
        /// is 0 with no samples. OnVerdictGrid needs at least 840 s (14 minutes) and a mean
        /// interval of at most 66 s. For example, 60 samples over 900 s gives 15 s.
        /// </summary>
        public double WindowSeconds => Samples.Sum(s => s.IntervalSeconds);

        /// <summary>
        /// A completed window with enough samples, long enough, and without an overly long mean interval.
        /// </summary>
        public bool OnVerdictGrid =>
            Status == ResultStatus.Completed
            && Samples.Count >= MeasurementOptions.StandardSampleCount
            && WindowSeconds >= 840.0
            && WindowSeconds / Samples.Count <= 66.0;

        /// <summary>
        /// A host that cannot be reached is reported as such, not as having no memory problem.
        /// </summary>
        public bool ServerAbsent => Status == ResultStatus.Failed && FailureCode == FailureCode.Unreachable;
        /// <summary>
        /// Roles sharing the host and memory managers are kept apart because they are reported as
        /// different influences.
        /// </summary>
        public List<string> NonDedicatedRoles { get; } = new List<string>();
        public List<string> MemoryManagers { get; } = new List<string>();

        /// <summary>
        /// Count and interval sum decide OnVerdictGrid.
        /// </summary>
        public List<Sample> Samples { get; } = new List<Sample>();
        public List<StoreResult> Stores { get; } = new List<StoreResult>();
        public List<Note> Notes { get; } = new List<Note>();

        /// <summary>
        /// False on a provider that does not expose the Standby Cache split.
        /// </summary>
        public bool StandbyBreakdownAvailable { get; set; } = true;
    }

    public sealed class StoreResult
    {
        public StoreSpec Spec { get; set; }
        public StoreMeasureState State { get; set; }
        public string CounterInstance { get; set; }
        public int? DiskIndex { get; set; }
        public bool SharesDiskWithOs { get; set; }
        public double? MeanReadBytesPerSec { get; set; }
        public double? MeanAvgSecPerRead { get; set; }
        /// <summary>
        /// Number of intervals in which the store's counter instance was missing.
        /// </summary>
        public int AbsentIntervals { get; set; }
        public Verdict CoverageVerdict { get; set; }
        public double? QuietSampleShare { get; set; }
        public double? ReadBytesInWindow { get; set; }
    }

    /// <summary>A structured advisory note (code + args), rendered to text separately.</summary>
    public sealed class Note
    {
        public NoteCode Code { get; }
        public IReadOnlyList<string> Args { get; }
        /// <summary>
        /// Null args become an empty array, so Args is never null and ToString prints the bare
        /// code, e.g. "Code" rather than "Code()". With "a" and "b" it prints "Code(a, b)".
        /// </summary>
        public Note(NoteCode code, params string[] args) { Code = code; Args = args ?? new string[0]; }
        public override string ToString() => Code + (Args.Count > 0 ? "(" + string.Join(", ", Args) + ")" : "");
    }
}
