namespace PvsRamHealthCheck.Core.Farm {
    /// <summary>
    /// Steps of the memory reclaim plan.
    /// </summary>
    public enum PlanStepCode {
        /// <summary>
        /// ReduceImages is value zero, so default(PlanStepCode) is ReduceImages.
        /// </summary>
        ReduceImages,
        StreamCapacity,
        GroupServers,
        LoadWeighting,
        MeasureThenHardware
    }

}
