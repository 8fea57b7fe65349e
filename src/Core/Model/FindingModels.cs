/*
 * Declares the shared vocabularies in which an assessment result is expressed. They cover why a
 * run failed, which notes accompany it, what to recommend, how the run ended, where the store
 * lives and whether it was measured, and the overall traffic-light verdict. All members use
 * default numbering, so the first member of each type is that type's default value.
 */
namespace PvsRamHealthCheck.Core.Model {
    public enum FailureCode {
        None,
        Unreachable,
        AccessDenied,
        MemoryCountersNotRegistered,
        QueryError
    }

    public enum NoteCode {
        StoreOnOsDisk,
        StoreNotMeasurableNoDiskMapping,
        StoreNotMeasurableNoSmbInstance,
        StoreNotMeasurableSmbCountersMissing,
        StoreNotMeasurableUnparsableInstance,
        StoreVolumeMissingOnServer,
        MemoryCounterFieldMissing,
        /// <summary>
        /// Shares its name with a FailureCode member but belongs to a separate type; the two do not
        /// convert implicitly.
        /// </summary>
        MemoryCountersNotRegistered,
        NoStoreConfigured,
        ConnectionFailed,
        QueryFailed,
        Cancelled,
        SamplesSkipped,
        StoreInstanceAbsentIntervals,
        StoreSmbNoSessionCountedZero,
        NonDedicatedRole,
        PvsStreamServiceNotRunning,
        MemoryManagementSoftware,
        FarmCacheNotOnServer,
        StoreReadsWarmingUp,
        CacheTurnoverHigh,
        SustainedAfterLongUptime,
        ReserveIsMostlyCache,
        ReserveIsMostlyCacheStandbyOnly,
        CacheFullNoStoreReads,
        MemoryNotUsedAsCache,
        WriteCacheOnServerDetected,
        StandbyReprioritized,
        ReserveTightForNextVDisk,
        NotSteadyState,
        LoadChangedDuringWindow,
        IncompleteNoStoreMeasurement,
        StoreReadsHigh,
        StoreReadsElevated,
        WindowNotStandard,
        ComparedRuns,
        SurplusConfirmed,
        SurplusFilledUp,
        SurplusPeriodTooShort,
        ComparisonReadFromStore,
        StoreReadsDespiteFreeMemory,
        StoreActivity,
        ComparisonSingleOutlier,
        ComparedDevices,
        ComparedWindows,
        NetworkSent
    }

    public enum Recommendation {
        None,
        AddRamOrRebalance,
        InvestigateNonCacheMemory,
        WorkingSetNotCovered,
        WorkingSetNotCoveredCausesExcluded,
        PlanRamBeforeGrowth,
        BudgetWithNextChange,
        FixCauseAndRemeasure,
        RemeasureInSteadyState,
        InvestigateReadsWithFreeMemory,
        /// <summary>
        /// NoneNeeded is a separate value from None, which is the zero default.
        /// </summary>
        NoneNeeded
    }

    public enum ResultStatus {
        /// <summary>
        /// Completed is the zero value, so an unset ResultStatus reads as Completed, not as Failed.
        /// </summary>
        Completed,
        Cancelled,
        Failed
    }

    public enum StoreKind {
        Local,
        Unc
    }

    public enum StoreMeasureState {
        Pending,
        Measured,
        NotMeasurable
    }

    public enum Verdict {
        /// <summary>
        /// Values run from Unassessed = 0 to Incomplete = 4; Theme maps both of these ends to
        /// neutral colors rather than status colors.
        /// </summary>
        Unassessed,
        Green,
        Yellow,
        Red,
        Incomplete
    }

}
