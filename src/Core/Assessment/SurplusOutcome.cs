using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment {
    /// <summary>
    /// Outcome of the spare-memory comparison.
    /// </summary>
    public enum SurplusOutcome {
        /// <summary>
        /// Confirmed is value zero, so an unset SurplusOutcome reads Confirmed.
        /// </summary>
        Confirmed,
        PeriodTooShort,
        Filled,
        NoSpareMemory,
        ReadFromStore,
        SingleOutlier
    }
}
