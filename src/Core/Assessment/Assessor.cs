using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment
{
    /// <summary>
    /// Rules engine: measured values in, verdicts, notes and a recommendation out.
    /// No I/O and no clock, so every result can be recomputed later from the stored
    /// measurements alone.
    /// 
    /// The engine judges:
    ///   1. Standby is covering the working set - the stores' read traffic, per store.
    ///   2. Standby is caching the right thing - modified list small, and standby
    ///      not reprioritized.
    ///   3. Memory is used as cache - not held by the OS and processes.
    /// </summary>
    public sealed class Assessor
    {
        private readonly AssessmentThresholds _t;

        /// <summary>
        /// A null argument falls back to AssessmentThresholds.Default.
        /// </summary>
        public Assessor(AssessmentThresholds thresholds = null)
        {
            _t = thresholds ?? AssessmentThresholds.Default;
        }

        public void Assess(MeasurementRun run)
        {
            foreach (var r in run.Results)
            {
                Assess(r);
            }
        }

        public void Assess(ServerResult r)
        {
            // Re-assessment must be idempotent: remove the notes this pass owns before
            // emitting them again.
            r.Notes.RemoveAll(n => OwnNotes.Contains(n.Code));
            // Every flag and verdict is reset, so a second Assess on the same result starts from
            // the same state as the first.
            r.Provisional = false;
            r.FillInProgress = false;
            r.CacheHadRoom = false;
            r.Recommendation = Recommendation.None;
            r.RamVerdict = RamVerdict.NoStatement;

            foreach (var s in r.Stores)
            {
                // MeasureWindow refills these only for measured stores that have samples; all
                // other stores keep the nulls set here.
                s.CoverageVerdict = Verdict.Unassessed;
                s.QuietSampleShare = null;
                s.ReadBytesInWindow = null;
            }

            // Collection failed: there is nothing to judge.
            if (r.Status != ResultStatus.Completed || r.MeanAvailableBytes == null || r.TotalPhysicalMemory == 0)
            {
                // Returning here skips RamVerdictRule and Recommend. RamVerdict therefore stays
                // NoStatement and the store verdicts stay Unassessed.
                r.Verdict = r.CoverageVerdict = r.ReserveVerdict = Verdict.Incomplete;
                r.Recommendation = Recommendation.FixCauseAndRemeasure;
                return;
            }

            // Must run before AssessCoverage, because the coverage notes, AssessCacheHadRoom and
            // AssessStoreActivity all read the ReadBytesInWindow values it fills in.
            MeasureWindow(r);

            if (!r.OnVerdictGrid)
            {
                r.Notes.Add(new Note(NoteCode.WindowNotStandard,
                    (r.WindowSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture),
                    r.Samples.Count.ToString(CultureInfo.InvariantCulture)));
            }

            r.ReserveVerdict = AssessReserve(r.AvailablePercent.Value);
            r.CoverageVerdict = AssessCoverage(r);
            // The server verdict is the coverage verdict alone. ReserveVerdict is reported but
            // never folded into it.
            r.Verdict = r.CoverageVerdict;

            AssessWriteCache(r);
            AssessStandby(r);
            AssessMemorySplit(r);
            AssessCacheVsHeadroom(r);
            AssessProvisional(r);

            // May also set Provisional. Like AssessProvisional, it only ever sets the flag to
            // true, so running the two in either order loses nothing.
            AssessCacheTurnover(r);
            AssessCacheHadRoom(r);
            AssessStoreActivity(r);

            // RamVerdictRule.Evaluate must run before Recommend, which reads RamVerdict along with
            // CacheHadRoom, Provisional and the notes gathered above.
            r.RamVerdict = RamVerdictRule.Evaluate(r);
            r.Recommendation = Recommend(r);
        }

        // --- indicators ----------------------------------------------------

        /// <summary>
        /// Indicator 1 - standby is covering the working set.
        /// Every store's measured read rate, judged against its store type's
        /// threshold. Worst store wins: one store that reads is the finding, whoever
        /// else is quiet.
        /// </summary>
        private Verdict AssessCoverage(ServerResult r)
        {
            // A single unmeasured store, or a store without a mean read rate, makes the whole
            // server Incomplete even when every other store was measured.
            if (r.Stores.Count == 0 || r.Stores.Any(s => s.State != StoreMeasureState.Measured || s.MeanReadBytesPerSec == null))
            {
                r.Notes.Add(new Note(NoteCode.IncompleteNoStoreMeasurement));

                // Still classify the stores that WERE measured.
                foreach (var s in r.Stores.Where(s => s.State == StoreMeasureState.Measured && s.MeanReadBytesPerSec != null))
                {
                    // These stores get a verdict but no StoreReadsHigh or StoreReadsElevated
                    // notes.
                    s.CoverageVerdict = AssessStore(s.Spec.Kind, s.MeanReadBytesPerSec.Value);
                }

                return Verdict.Incomplete;
            }

            var overall = Verdict.Green;
            foreach (var s in r.Stores)
            {
                s.CoverageVerdict = AssessStore(s.Spec.Kind, s.MeanReadBytesPerSec.Value);

                if (s.CoverageVerdict == Verdict.Red)
                {
                    r.Notes.Add(new Note(NoteCode.StoreReadsHigh, s.Spec.Path, Gb(s.ReadBytesInWindow.GetValueOrDefault()),
                        MbPerSec(s.MeanReadBytesPerSec.Value)));
                }
                else if (s.CoverageVerdict == Verdict.Yellow)
                {
                    r.Notes.Add(new Note(NoteCode.StoreReadsElevated, s.Spec.Path, Gb(s.ReadBytesInWindow.GetValueOrDefault()),
                        MbPerSec(s.MeanReadBytesPerSec.Value)));
                }

                overall = Worst(overall, s.CoverageVerdict);
            }

            return overall;
        }

        /// <summary>
        /// The store with the worst coverage verdict; ties go to the higher mean
        /// read rate. Null when nothing was measured.
        /// </summary>
        public static StoreResult DecisiveStore(ServerResult r)
        {
            if (r == null)
            {
                return null;
            }

            var measured = r.Stores
                .Where(s => s.State == StoreMeasureState.Measured && s.MeanReadBytesPerSec != null)
                .ToList();

            if (measured.Count == 0)
            {
                return null;
            }

            // Unassessed ranks 0, so among equal rates a store without a verdict sorts last.
            return measured.OrderByDescending(s => Rank(s.CoverageVerdict))
                .ThenByDescending(s => s.MeanReadBytesPerSec.Value).First();
        }

        public static int Rank(Verdict v)
        {
            switch (v)
            {
                case Verdict.Incomplete: return 4;
                case Verdict.Red: return 3;
                case Verdict.Yellow: return 2;
                case Verdict.Green: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Indicator 2 - the modified list: a large modified list points to a write
        /// cache held on the server.
        /// </summary>
        private void AssessWriteCache(ServerResult r)
        {
            // The threshold is strict: a modified list exactly at it adds no note.
            if (r.MeanModifiedPageListBytes == null || r.MeanModifiedPageListBytes.Value <= _t.WriteCacheOnServerModifiedBytes)
            {
                return;
            }

            r.Notes.Add(new Note(NoteCode.WriteCacheOnServerDetected, Mb(r.MeanModifiedPageListBytes.Value)));

            var writeTypes = r.Stores.SelectMany(s => s.Spec?.WriteCacheTypes ?? Array.Empty<int>()).Distinct().ToList();
            // FarmCacheNotOnServer needs at least one known write cache type. With none
            // configured, only the modified-list note is added.
            bool hasServerSideCache = writeTypes.Count > 0 && writeTypes.Any(StoreSpec.IsServerSideCache);

            if (writeTypes.Count > 0 && !hasServerSideCache)
            {
                r.Notes.Add(new Note(NoteCode.FarmCacheNotOnServer));
            }
        }

        /// <summary>
        /// Indicator 3 - the standby list: reserve standby larger than normal standby
        /// means the standby priorities have been changed.
        /// </summary>
        private void AssessStandby(ServerResult r)
        {
            if (!r.StandbyBreakdownAvailable)
            {
                return;
            }

            // Reprioritized only when reserve standby is strictly larger than normal standby.
            // Equal sizes add no note.
            if (r.MeanStandbyReserveBytes != null && r.MeanStandbyNormalBytes != null &&
                r.MeanStandbyReserveBytes.Value > r.MeanStandbyNormalBytes.Value)
            {
                r.Notes.Add(new Note(NoteCode.StandbyReprioritized, Mb(r.MeanStandbyReserveBytes.Value), Mb(r.MeanStandbyNormalBytes.Value)));
            }
        }

        /// <summary>
        /// RAM not used as cache: the share held by the OS and processes is above
        /// the threshold.
        /// </summary>
        private void AssessMemorySplit(ServerResult r)
        {
            var split = r.MemorySplitOf();
            // Without the resident cache size, the OS-and-processes share cannot be separated from
            // cache, so no note is added.
            if (split == null || !split.Value.ResidentCacheKnown)
            {
                return;
            }

            if (split.Value.Share(split.Value.OsAndProcesses) <= _t.NonCacheMemoryHighShare)
            {
                return;
            }

            r.Notes.Add(new Note(NoteCode.MemoryNotUsedAsCache, Gb(split.Value.OsAndProcesses), Gb(split.Value.Total),
                Pct(100.0 * split.Value.Share(split.Value.OsAndProcesses))));
        }

        /// <summary>
        /// Stores are quiet, but the cache is full and has no headroom left.
        /// </summary>
        private void AssessCacheVsHeadroom(ServerResult r)
        {
            // Reads r.Verdict, so it must run after the server verdict has been set from coverage.
            if (r.Verdict != Verdict.Green || !NoHeadroom(r))
            {
                return;
            }

            var split = r.MemorySplitOf();
            if (split == null)
            {
                return;
            }

            r.Notes.Add(new Note(NoteCode.CacheFullNoStoreReads, Gb(split.Value.CacheTotal), Gb(split.Value.Total)));
        }

        private void AssessProvisional(ServerResult r)
        {
            // Runs for Red, Yellow and Incomplete coverage.
            if (r.CoverageVerdict != Verdict.Green && r.CoverageVerdict != Verdict.Unassessed)
            {
                if (r.TrulyFreeBytes != null && r.MeanStandbyNormalBytes != null && r.MeanStandbyNormalBytes.Value > 0 &&
                    r.TrulyFreeBytes.Value < r.MeanAvailableBytes.Value * _t.MostlyCacheBelowFreeShare)
                {
                    var split = r.MemorySplitOf();
                    if (split != null && split.Value.ResidentCacheKnown)
                    {
                        var p = split.Value;
                        r.Notes.Add(new Note(NoteCode.ReserveIsMostlyCache, Gb(p.Total), Gb(p.CacheTotal), Gb(p.CacheResident),
                            Gb(p.CacheStandby), Gb(p.Free), Gb(p.OsAndProcesses)));
                    }
                    else
                    {
                        // Resident cache unknown - report Available Bytes (= standby + free) instead
                        r.Notes.Add(new Note(NoteCode.ReserveIsMostlyCacheStandbyOnly, Gb(r.MeanAvailableBytes.Value), Gb(r.MeanStandbyNormalBytes.Value), Gb(r.TrulyFreeBytes.Value)));
                    }
                }
            }

            // Unsteady window - provisional.
            if (r.PagesInputVariation != null && r.MeanPagesInputPerSec != null &&
                r.MeanPagesInputPerSec.Value >= _t.PagesInputNoiseFloorPerSec &&
                r.PagesInputVariation.Value > _t.UnsteadyPagesInputVariation)
            {
                r.Provisional = true;
                r.Notes.Add(new Note(NoteCode.NotSteadyState, r.PagesInputVariation.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            // Load changed within the window - provisional.
            foreach (var st in r.Stores.Where(s => s.State == StoreMeasureState.Measured))
            {
                // A sample with no entry for this store counts as a read rate of 0.
                var series = r.Samples.Select(x => x.Stores.TryGetValue(st.Spec.Path, out var ss) ? ss.ReadBytesPerSec : 0d).ToList();
                if (LoadChanged(series, out var first, out var second))
                {
                    r.Provisional = true;
                    r.Notes.Add(new Note(NoteCode.LoadChangedDuringWindow, st.Spec.Path, MbPerSec(first), MbPerSec(second)));
                }
            }
        }

        private void AssessCacheTurnover(ServerResult r)
        {
            r.CacheTurnover = null;
            r.StoreReadTrend = null;

            double cacheBytes = r.EffectiveCacheBytes.GetValueOrDefault();
            if (cacheBytes <= 0)
            {
                // Falls back to Available Bytes when the effective cache size is unknown or zero.
                cacheBytes = r.MeanAvailableBytes.GetValueOrDefault();
            }
            if (cacheBytes <= 0 || r.Samples.Count == 0)
            {
                return;
            }

            // Stores sharing a counter instance are counted once.
            var hostStores = r.Stores.Where(s => s.State == StoreMeasureState.Measured)
                .GroupBy(s => s.CounterInstance ?? s.Spec.Path)
                .Select(g => g.First().Spec.Path).ToList();
            if (hostStores.Count == 0)
            {
                return;
            }

            double bytesRead = 0;
            var readSeries = new List<double>();
            foreach (var x in r.Samples)
            {
                double rateSum = 0;
                foreach (var sp in hostStores)
                {
                    if (x.Stores.TryGetValue(sp, out var s))
                    {
                        rateSum += s.ReadBytesPerSec;
                    }
                }

                // Rate times interval gives bytes: 50 MB/s over a 60 s sample adds 3000 MB.
                bytesRead += rateSum * x.IntervalSeconds;
                readSeries.Add(rateSum);
            }

            // Bytes read from the stores over the window, relative to the cache size.
            r.CacheTurnover = bytesRead / cacheBytes;
            r.StoreReadTrend = Trend(readSeries);

            // For a Green server, CacheTurnover and StoreReadTrend stay set and still feed
            // Recommend. Only the notes are skipped.
            if (r.CoverageVerdict == Verdict.Green)
            {
                return;
            }

            // Steady means uptime is known and at least SteadyStateUptime.
            bool steady = r.Uptime != null && r.Uptime.Value >= _t.SteadyStateUptime;
            if (r.CacheTurnover.Value >= _t.CacheTurnoverHigh)
            {
                r.Notes.Add(new Note(NoteCode.CacheTurnoverHigh, Gb(bytesRead), Gb(cacheBytes), Pct(r.CacheTurnover.Value * 100.0)));
                if (steady)
                {
                    r.Notes.Add(new Note(NoteCode.SustainedAfterLongUptime, ((int)r.Uptime.Value.TotalDays).ToString(CultureInfo.InvariantCulture), Pct(r.CacheTurnover.Value * 100.0)));
                }
            }
            else if (r.CacheTurnover.Value < _t.CacheTurnoverWarmup)
            {
                // Warm-up is claimed only when reads are falling and uptime is below the
                // steady-state threshold. It marks the result both provisional and fill in
                // progress.
                if (r.StoreReadTrend != null && r.StoreReadTrend.Value < _t.DecayingTrendBelow && !steady)
                {
                    r.Notes.Add(new Note(NoteCode.StoreReadsWarmingUp, Pct(r.CacheTurnover.Value * 100.0), Pct(r.StoreReadTrend.Value * 100.0)));
                    r.Provisional = true;
                    r.FillInProgress = true;
                }
            }
        }

        /// <summary>
        /// Mean of the latest third of the series over the mean of the earliest third.
        /// A series too short to split, or one whose early mean is below the floor,
        /// has no trend.
        /// </summary>
        public static double? Trend(IList<double> series, double baselineFloorBytesPerSec = 1048576)
        {
            if (series == null || series.Count < 6)
            {
                return null;
            }

            // Integer thirds: with 10 samples, third is 3, so early is samples 0 to 2, late is
            // samples 7 to 9, and the middle four are ignored.
            int third = series.Count / 3;
            double early = series.Take(third).Average();
            double late = series.Skip(series.Count - third).Average();

            // An early mean below the floor (1 MiB/s by default) gives no trend. Otherwise a value
            // of 0.5 means late reads run at half the early rate.
            return early < baselineFloorBytesPerSec ? null : (double?)(late / early);
        }

        public Recommendation Recommend(ServerResult r)
        {
            // Incomplete = collection failed or no store measured. Checked first.
            if (r.Verdict == Verdict.Incomplete)
            {
                return Recommendation.FixCauseAndRemeasure;
            }

            // High cache turnover on a server that has run long enough to be in its
            // steady state: the working set is not covered.
            if (r.CacheTurnover != null && r.CacheTurnover.Value >= _t.CacheTurnoverHigh &&
                r.Uptime != null && r.Uptime.Value >= _t.SteadyStateUptime)
            {
                return Recommendation.WorkingSetNotCovered;
            }

            // Provisional leads to a remeasure only when the RAM rule made no statement.
            if (r.Provisional && r.RamVerdict == RamVerdict.NoStatement)
            {
                return Recommendation.RemeasureInSteadyState;
            }

            // Window not on the verdict grid: no statement.
            if (!r.OnVerdictGrid)
            {
                return Recommendation.RemeasureInSteadyState;
            }

            // Stores were read although memory was free.
            if (r.CacheHadRoom)
            {
                return Recommendation.InvestigateReadsWithFreeMemory;
            }

            switch (r.Verdict)
            {
                case Verdict.Red:
                    if (r.Notes.Any(n => n.Code == NoteCode.MemoryNotUsedAsCache))
                    {
                        return Recommendation.InvestigateNonCacheMemory;
                    }

                    // UsualCausesExcluded reads the WriteCacheOnServerDetected and
                    // FarmCacheNotOnServer notes, so AssessWriteCache must already have run in
                    // this pass. Its write-cache part holds when either no large modified list was
                    // noted, or one was noted together with FarmCacheNotOnServer.
                    return UsualCausesExcluded(r)
                        ? Recommendation.WorkingSetNotCoveredCausesExcluded
                        : Recommendation.WorkingSetNotCovered;

                case Verdict.Yellow:
                    return Recommendation.PlanRamBeforeGrowth;

                case Verdict.Green:
                    return NoHeadroom(r) ? Recommendation.BudgetWithNextChange : Recommendation.NoneNeeded;

                default:
                    return Recommendation.None;
            }
        }

        /// <summary>
        /// True when a write cache type is configured, a write-cache finding was noted,
        /// and no memory managers are present.
        /// </summary>
        public static bool UsualCausesExcluded(ServerResult r)
            => r.Stores.Any(s => s.Spec?.WriteCacheTypes?.Count > 0)
               && (!r.Notes.Any(n => n.Code == NoteCode.WriteCacheOnServerDetected)
                   || r.Notes.Any(n => n.Code == NoteCode.FarmCacheNotOnServer))
               && r.MemoryManagers.Count == 0;

        /// <summary>
        /// The second half of the series runs at a clearly different level from the first.
        /// </summary>
        public bool LoadChanged(IList<double> series, out double firstHalf, out double secondHalf)
        {
            firstHalf = secondHalf = 0;
            if (series.Count < 6)
            {
                return false;
            }

            // Odd counts give the extra sample to the second half: 7 samples split 3 and 4.
            int half = series.Count / 2;
            firstHalf = Statistics.Median(series.Take(half)) ?? 0;
            secondHalf = Statistics.Median(series.Skip(half)) ?? 0;

            double hi = Math.Max(firstHalf, secondHalf);
            double lo = Math.Min(firstHalf, secondHalf);

            // When both halves are below the floor, no change is reported whatever the ratio.
            if (hi < _t.LoadChangeFloorBytesPerSec)
            {
                return false;
            }

            // A zero half paired with one above the floor counts as a change, and this check also
            // avoids dividing by zero.
            return lo <= 0 || hi / lo > _t.LoadChangeRatio;
        }

        private bool NoHeadroom(ServerResult r)
        {
            var split = r.MemorySplitOf();
            if (split != null)
            {
                // When the memory split is known it takes precedence over AvailablePercent.
                return split.Value.Share(split.Value.Free) < _t.NoHeadroomFreeShare;
            }
            return r.AvailablePercent != null && r.AvailablePercent.Value < _t.ReserveTightBelowPercent;
        }

        // --- store activity ------------------------------------------------

        private void AssessStoreActivity(ServerResult r)
        {
            var measured = r.Stores.Where(s => s.State == StoreMeasureState.Measured).ToList();
            // Activity notes appear only when at least two stores were measured.
            if (measured.Count < 2)
            {
                return;
            }

            foreach (var s in measured)
            {
                double bytes = s.ReadBytesInWindow.GetValueOrDefault();
                int active = s.Spec.ActiveVDiskCount.GetValueOrDefault();
                // Stores that read nothing in the window get no note. Unknown vDisk counts show as
                // "?".
                if (bytes <= 0)
                {
                    continue;
                }

                r.Notes.Add(new Note(NoteCode.StoreActivity, s.Spec.Path, Gb(bytes), s.Spec.ActiveVDiskCount != null ? active.ToString(CultureInfo.InvariantCulture) : "?",
                    s.Spec.VDiskCount != null ? s.Spec.VDiskCount.Value.ToString(CultureInfo.InvariantCulture) : "?"));
            }
        }

        // --- store verdicts ------------------------------------------------

        private void AssessCacheHadRoom(ServerResult r)
        {
            // Only when a RED or YELLOW verdict is to be handed down at all.
            if (r.CoverageVerdict != Verdict.Red && r.CoverageVerdict != Verdict.Yellow)
            {
                return;
            }

            // Only when we actually know how the memory is split.
            var split = r.MemorySplitOf();
            if (split == null)
            {
                return;
            }

            // There IS headroom: at least the required share is free.
            double freeShare = split.Value.Share(split.Value.Free);
            if (freeShare < _t.CacheHadRoomFreeShare)
            {
                return;
            }

            r.CacheHadRoom = true;

            double readBytes = r.Stores.Where(s => s.State == StoreMeasureState.Measured).Sum(s => s.ReadBytesInWindow.GetValueOrDefault());

            r.Notes.Add(new Note(NoteCode.StoreReadsDespiteFreeMemory, Gb(readBytes), Gb(split.Value.Free), Pct(freeShare * 100.0)));
        }

        // --- measurement window --------------------------------------------

        private void MeasureWindow(ServerResult r)
        {
            foreach (var s in r.Stores.Where(s => s.State == StoreMeasureState.Measured))
            {
                // LogicalDisk and SMB are different sources - the store's own kind,
                // never a run-wide one.
                double greenBelow = s.Spec.Kind == StoreKind.Unc ? _t.SmbGreenBelowBytesPerSec : _t.LocalGreenBelowBytesPerSec;

                double integrated = 0;
                int quietSamples = 0;
                int totalSamples = 0;

                foreach (var x in r.Samples)
                {
                    // A missing sample counts as a rate of 0, which also makes it a quiet sample.
                    double rate = x.Stores.TryGetValue(s.Spec.Path, out var ss) ? ss.ReadBytesPerSec : 0;
                    integrated += rate * x.IntervalSeconds;
                    if (rate < greenBelow)
                    {
                        quietSamples++;
                    }
                    totalSamples++;
                }

                // With no samples, the store keeps the nulls set at the start of Assess.
                if (totalSamples == 0)
                {
                    continue;
                }

                s.ReadBytesInWindow = integrated;
                // Example: 45 of 60 samples below greenBelow gives 0.75.
                s.QuietSampleShare = (double)quietSamples / totalSamples;
            }

            if (r.NetworkSentBytesInWindow != null && r.MeanNetworkSentBytesPerSec != null)
            {
                double storeBytes = r.Stores.Where(s => s.State == StoreMeasureState.Measured).Sum(s => s.ReadBytesInWindow.GetValueOrDefault());

                // The adapter name shows as "?" when unknown.
                r.Notes.Add(new Note(NoteCode.NetworkSent, Gb(r.NetworkSentBytesInWindow.Value), r.NetworkAdapter ?? "?",
                    MbPerSec(r.MeanNetworkSentBytesPerSec.Value), Gb(storeBytes)));
            }
        }

        public Verdict AssessReserve(double availablePercent)
        {
            // Both bounds are strict, so a value exactly on either bound is Yellow.
            if (availablePercent > _t.ReserveGreenAbovePercent)
            {
                return Verdict.Green;
            }
            if (availablePercent < _t.ReserveRedBelowPercent)
            {
                return Verdict.Red;
            }
            return Verdict.Yellow;
        }

        public Verdict AssessStore(StoreKind kind, double meanReadBytesPerSec)
        {
            double greenBelow = kind == StoreKind.Unc ? _t.SmbGreenBelowBytesPerSec : _t.LocalGreenBelowBytesPerSec;
            double redAbove = kind == StoreKind.Unc ? _t.SmbRedAboveBytesPerSec : _t.LocalRedAboveBytesPerSec;

            // The bounds are strict, so a rate equal to greenBelow or redAbove is Yellow.
            if (meanReadBytesPerSec < greenBelow)
            {
                return Verdict.Green;
            }
            if (meanReadBytesPerSec > redAbove)
            {
                return Verdict.Red;
            }
            return Verdict.Yellow;
        }

        /// <summary>Worst of two verdicts: Incomplete > Red > Yellow > Green.</summary>
        public static Verdict Worst(Verdict a, Verdict b)
        {
            // On equal rank the first argument is returned.
            return Rank(a) >= Rank(b) ? a : b;
        }

        // Figures are embedded in English notes, which always use a decimal point
        // (InvariantCulture).
        private static string Gb(double bytes) { return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture); }
        private static string Mb(ulong bytes) { return (bytes / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture); }
        private static string MbPerSec(double bps) { return (bps / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture); }
        private static string Pct(double p) { return p.ToString("0", CultureInfo.InvariantCulture); }

        /// <summary>Notes an Assess pass may emit - the pass owns exactly these.</summary>
        private static readonly NoteCode[] OwnNotes =
        {
            NoteCode.WriteCacheOnServerDetected, NoteCode.StandbyReprioritized, NoteCode.ReserveTightForNextVDisk,
            NoteCode.NotSteadyState, NoteCode.LoadChangedDuringWindow, NoteCode.IncompleteNoStoreMeasurement,
            NoteCode.StoreReadsHigh, NoteCode.StoreReadsElevated, NoteCode.FarmCacheNotOnServer,
            NoteCode.StoreReadsWarmingUp, NoteCode.CacheTurnoverHigh, NoteCode.SustainedAfterLongUptime,
            NoteCode.ReserveIsMostlyCache, NoteCode.ReserveIsMostlyCacheStandbyOnly, NoteCode.CacheFullNoStoreReads,
            NoteCode.MemoryNotUsedAsCache, NoteCode.WindowNotStandard, NoteCode.StoreReadsDespiteFreeMemory,
            NoteCode.StoreActivity, NoteCode.NetworkSent
        };
    }
}
