namespace PvsRamHealthCheck.Core.Measurement
{
    /// <summary>
    /// All counter arithmetic in one place. Never divide by a zero timestamp delta.
    /// </summary>
    public static class RawCounterMath
    {
        /// <summary>Elapsed seconds between two QueryPerformanceCounter readings. 0 if unusable.</summary>
        public static double ElapsedSeconds(ulong tsNow, ulong tsPrev, ulong frequency)
        {
            // A reading that did not move forward gives 0, which makes Rate return 0 rather than
            // divide by zero.
            if (frequency == 0 || tsNow <= tsPrev) return 0.0;
            return (double)(tsNow - tsPrev) / frequency;
        }

        /// <summary>Rate counter (PERF_COUNTER_COUNTER): (Δraw)/Δt.</summary>
        public static double Rate(ulong now, ulong prev, double seconds)
        {
            if (seconds <= 0) return 0.0;
            if (now < prev) return 0.0; // counter wrap or reset: fail closed
            return (double)(now - prev) / seconds;
        }

        /// <summary>
        /// Average timer counter: Δraw / frequency / Δbase. Null when unusable (no frequency, counter
        /// went backwards, or zero base delta) rather than 0.0, which would read as instantaneous.
        /// </summary>
        public static double? AverageTimer(ulong now, ulong prev, ulong baseNow, ulong basePrev, ulong frequency)
        {
            if (frequency == 0 || now < prev) return null;
            // The base wraps at 32 bits.
            ulong baseDelta = baseNow >= basePrev ? baseNow - basePrev
                : basePrev <= uint.MaxValue ? baseNow + ((ulong)uint.MaxValue + 1) - basePrev : 0;
            if (baseDelta == 0) return null;
            // For example, 2,000,000 ticks at 10,000,000 Hz over 100 reads gives 0.002 s per read.
            return (double)(now - prev) / frequency / baseDelta;
        }
    }
}
