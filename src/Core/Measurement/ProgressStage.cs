/*
 * Names the stages reported while a measurement runs, from connecting to finished.
 */
namespace PvsRamHealthCheck.Core.Measurement {
    public enum ProgressStage {
        Connecting,
        Resolving,
        Sampling,
        Finished
    }
}
