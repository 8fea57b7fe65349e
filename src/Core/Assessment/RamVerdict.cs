using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Assessment {
    /// <summary>
    /// Whether the server's RAM is too little, fits, or is more than enough.
    /// </summary>
    public enum RamVerdict {
        /// <summary>
        /// NoStatement is value zero, so default(RamVerdict) makes no statement.
        /// </summary>
        NoStatement,
        TooLittle,
        Fits,
        TooMuch,
        Quiet
    }
}
