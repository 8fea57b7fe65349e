/*
 * Holds the window length, sampling interval and connect timeout of a measurement. SampleCount
 * comes from floor division of window by interval. Validate enforces only the lower limits a run
 * needs, while OnVerdictGrid checks the narrower band a verdict needs. The defaults, 15 minutes at
 * 15 seconds, give 900 / 15 = 60 samples, exactly StandardSampleCount.
 */
using System;

namespace PvsRamHealthCheck.Core.Model
{
    /// <summary>
    /// How the measurement runs: window length, sampling interval and connect timeout.
    /// </summary>
    public sealed class MeasurementOptions
    {
        public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(3);
        public static readonly TimeSpan StandardDuration = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan StandardInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Verdicts need at least 15 minutes, although Validate accepts windows from 3 minutes.
        /// </summary>
        public static readonly TimeSpan MinimumVerdictDuration = StandardDuration;

        public const int StandardSampleCount = 60;
        public const int MinimumSampleCount = StandardSampleCount;
        public static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(240);
        public static readonly TimeSpan MinimumInterval = StandardInterval;
        public static readonly TimeSpan MaximumInterval = TimeSpan.FromSeconds(60);

        public TimeSpan Duration { get; set; } = StandardDuration;
        public TimeSpan Interval { get; set; } = StandardInterval;

        /// <summary>
        /// True when window length, interval and sample count all lie within the band a verdict is built on.
        /// </summary>
        public bool OnVerdictGrid => Duration >= MinimumVerdictDuration && Duration <= MaximumDuration
            && Interval >= MinimumInterval && Interval <= MaximumInterval && SampleCount >= StandardSampleCount;
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Floor division, for example: 16 minutes at 45 seconds is 960 / 45 = 21.33, giving 21
        /// samples.
        /// </summary>
        public int SampleCount => (int)Math.Floor(Duration.TotalSeconds / Interval.TotalSeconds);

        public void Validate()
        {
            if (Duration < MinimumDuration)
                throw new ArgumentOutOfRangeException(nameof(Duration), $"Measurement window must be at least {MinimumDuration.TotalMinutes:0} minutes.");
            // Interval is checked before SampleCount, so the division below never sees a zero
            // interval.
            if (Interval < TimeSpan.FromSeconds(5))
                throw new ArgumentOutOfRangeException(nameof(Interval), "Interval must be at least 5 seconds.");
            // For example, a 3-minute window at a 2-minute interval gives 1 sample and is
            // rejected.
            if (SampleCount < 2) throw new ArgumentOutOfRangeException(nameof(Interval), "Interval too long for the window.");
        }
    }
}
