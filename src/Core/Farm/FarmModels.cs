/*
 * Defines a server's reachability state and the codes for findings about stream server threads,
 * failover, load balance and ports.
 */
namespace PvsRamHealthCheck.Core.Farm {
    public enum ServerState { Unknown, Up, Down }

    public enum StreamFindingCode {
        ThreadsBelowCpus,
        FailoverOverload,
        FailoverTight,
        Imbalance,
        PortDrift,
        SlotsOverReference,
        PortRangeMismatch,
        ThreadsMismatch
    }
}
