using System.Linq;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment
{
    /// <summary>
    /// Which statement about the RAM the verdict dares to make for a single run. While the
    /// cache is still filling, or had room from the start, no statement is made.
    /// </summary>
    public static class RamVerdictRule
    {
        public static RamVerdict Evaluate(ServerResult r)
        {
            // Servers off the verdict grid never receive a statement.
            if (r == null || !r.OnVerdictGrid) return RamVerdict.NoStatement;
            // No verdict while the cache is still filling or when it never ran out of room.
            if (r.FillInProgress || r.CacheHadRoom) return RamVerdict.NoStatement;
            switch (r.CoverageVerdict)
            {
                case Verdict.Green:
                    // A final green is enough on its own; only a provisional green needs the store
                    // check.
                    if (!r.Provisional) return RamVerdict.Quiet;
                    // A provisional green only counts when the store evidence is one-sided.
                    return EvidenceOneSided(r) ? RamVerdict.Quiet : RamVerdict.NoStatement;
                // Red and Yellow both mean the stores were read from, so both count as too little
                // memory.
                case Verdict.Red: return RamVerdict.TooLittle;
                case Verdict.Yellow: return RamVerdict.TooLittle;
                // Any other coverage verdict leads to no statement.
                default: return RamVerdict.NoStatement;
            }
        }

        /// <summary>
        /// True when at least one store was measured and every measured store was quiet in at
        /// least <see cref="OneSidedQuietShare"/> of its samples.
        /// </summary>
        private static bool EvidenceOneSided(ServerResult r)
        {
            var measured = r.Stores.Where(s => s.State == StoreMeasureState.Measured).ToList();
            // With no measured store there is no evidence, so a provisional green stays without a
            // statement.
            if (measured.Count == 0) return false;
            // A store without a quiet share fails. The bound is inclusive: 9 quiet samples out of
            // 10 pass.
            return measured.All(s =>
                s.QuietSampleShare.HasValue && s.QuietSampleShare.Value >= OneSidedQuietShare);
        }

        /// <summary>
        /// Below this share of memory free the report will not say "too much memory".
        /// </summary>
        public const double SurplusFreeShare = 0.1;

        /// <summary>
        /// The share of quiet samples every measured store must reach for a provisional green
        /// to count as quiet.
        /// </summary>
        public const double OneSidedQuietShare = 0.9;
    }
}
