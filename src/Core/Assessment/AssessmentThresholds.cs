using System;

namespace PvsRamHealthCheck.Core.Assessment {
    /// Bounds documented in the workbook, held in one place instead of being inlined at call sites.
    public sealed class AssessmentThresholds {
        /// <summary>
        /// Returns a fresh instance on every call, so one caller changing thresholds does not
        /// affect another.
        /// </summary>
        public static AssessmentThresholds Default { get { return new AssessmentThresholds(); } }

        /// Free memory as a percentage of total: green above 20 %, red below 10 %.
        public double ReserveGreenAbovePercent { get; set; } = 20.0;
        /// <summary>
        /// Reserve bounds are percentages on a 0–100 scale, while the share properties below are
        /// 0–1 fractions.
        /// </summary>
        public double ReserveRedBelowPercent   { get; set; } = 10.0;
        public double ReserveTightBelowPercent { get; set; } = 25.0;

        /// Fault return rates, in bytes/sec. Green below 1 MB/s local, 0.5 MB/s over SMB;
        /// red above 9 MB/s local, 4.5 MB/s over SMB.
        public double LocalGreenBelowBytesPerSec { get; set; } = 1.0 * 1024 * 1024;
        /// <summary>
        /// 9 × 1024 × 1024 = 9,437,184 bytes/sec. The SMB bounds are half the local ones.
        /// </summary>
        public double LocalRedAboveBytesPerSec   { get; set; } = 9.0 * 1024 * 1024;
        public double SmbGreenBelowBytesPerSec   { get; set; } = 0.5 * 1024 * 1024;
        public double SmbRedAboveBytesPerSec     { get; set; } = 4.5 * 1024 * 1024;

        /// Workbook threshold "more than 100 MB".
        public UInt64 WriteCacheOnServerModifiedBytes { get; set; } = 104857600UL;

        public double UnsteadyPagesInputVariation { get; set; } = 1.0;
        /// Page-input rate below which variation is treated as noise.
        public double PagesInputNoiseFloorPerSec { get; set; } = 100.0;
        /// Workbook "between 0.1% and 50% of device memory normally" for the turnover rate.
        public double CacheTurnoverWarmup { get; set; } = 0.001;
        public double CacheTurnoverHigh   { get; set; } = 0.50;
        /// Cache holds almost nothing while much of memory sits free.
        public double MostlyCacheBelowFreeShare { get; set; } = 0.15;

        /// A non-rising trend below this fraction of the paging bar counts as converging on steady state.
        public double DecayingTrendBelow { get; set; } = 0.5;
        /// How long a server must have been up before its from-boot page-read rate means anything.
        public TimeSpan SteadyStateUptime { get; set; } = TimeSpan.FromDays(2.0);

        /// A shift of more than 3× between measurement points is a new baseline, not a leak.
        /// Floored so a tiny noise-floor dip cannot cause a reset.
        public double LoadChangeRatio { get; set; } = 3.0;
        /// <summary>
        /// 512 × 1024 = 524,288 bytes/sec.
        /// </summary>
        public double LoadChangeFloorBytesPerSec { get; set; } = 512.0 * 1024;
        /// Share of memory outside the cache above which non-cache use counts as high.
        public double NonCacheMemoryHighShare { get; set; } = 0.25;
        /// Free memory below this share of installed memory is itself the pressure.
        public double NoHeadroomFreeShare { get; set; } = 0.05;
        /// Free-memory share below which the cache had no room left to grow.
        public double CacheHadRoomFreeShare { get; set; } = 0.05;
    }
}
