namespace PvsRamHealthCheck.Core.Farm
{
    /// <summary>How an image's devices are split across the servers placed to it.</summary>
    public sealed class PlacementStats
    {
        public int Images;              //  how many active images counted
        public int Devices;             //  their total active machines
        public int Placements;          //  Σ placed-servers per image
        public int SmallImageThreshold; //  an image running fewer machines than this counts as small
        public int SmallImages;
        public int SmallDevices;
        public int SmallPlacements;

        public double SmallDeviceShare { get { return Devices > 0 ? (double)SmallDevices / Devices : 0; } }
        /// <summary>
        /// Both shares are 0 rather than a division by zero when nothing was counted. FarmPlan
        /// compares SmallPlacementShare with 0.1.
        /// </summary>
        public double SmallPlacementShare { get { return Placements > 0 ? (double)SmallPlacements / Placements : 0; } }
    }
}
