namespace PvsRamHealthCheck.Core.Farm
{
    /// <summary>One server's share of the UDP packet loss.</summary>
    public sealed class ServerRetryDelta
    {
        public string Server;
        /// <summary>
        /// Denominator of Share, so zero devices gives a share of 0.
        /// </summary>
        public int Devices;       //  machines that stream there at all
        public int WithRetries;   //  of those, how many retried at least once
        public int Total;         //  packets that had to be sent more than once on this server
        /// <summary>
        /// DominatedByOneDevice compares this with Total: with Total 10, Max 6 dominates and Max 5
        /// does not.
        /// </summary>
        public int Max;           //  the single worst device on that server
        public string TopDevice;  //  name of it
        public double Mean;
        public double Median;
        public int TotalWithoutTopDevice;

        /// <summary>Fraction of the server's devices that retried at least once.</summary>
        public double Share { get { return Devices > 0 ? (double)WithRetries / Devices : 0; } }

        //  True when a single device accounts for more than half of the server's retries.
        public bool DominatedByOneDevice { get { return Total > 0 && Max * 2 > Total; } }
    }
}
