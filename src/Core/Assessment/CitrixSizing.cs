using System;

namespace PvsRamHealthCheck.Core.Assessment
{
    /// <summary>
    /// The recommendation formula in one place, so it cannot produce two different numbers in
    /// two places.
    ///
    /// Formula:
    ///     Total_Memory [GB] = 2 + (#vDisks * 4)
    ///     Total_Memory *= 1.15
    /// with #vDisks = the number of active disk images. Without any active image there is
    /// nothing to configure and the result is zero.
    /// </summary>
    public static class CitrixSizing
    {
        /// <summary>The base of the formula: 2 GB, regardless of the number of devices.</summary>
        public const double BaseGib = 2.0;

        /// <summary>Per active image: 4 GB. The only factor in the formula.</summary>
        public const double GibPerVDisk = 4.0;

        /// <summary>
        /// The buffer share: the formula's result is raised by 15 % for caches, buffers and
        /// file-system overhead.
        /// </summary>
        public const double BufferShare = 0.15;

        /// <summary>The one honest minimum device count: no devices means no basis.</summary>
        public const int MinimumActiveDevices = 1;

        /// <summary>The tool's own convention, a binary gibibyte.</summary>
        private const double Gib = 1024.0 * 1024.0 * 1024.0;

        /// <summary>
        /// Base memory configuration in bytes = (2 + 4 x image count) x 1.15. Zero when no
        /// image is active.
        /// </summary>
        public static ulong RecommendedBytes(int activeVDisks)
        {
            // Zero or negative counts give 0, so the 2 GB base never appears on its own.
            if (activeVDisks <= 0) return 0;
            // Worked example for 3 images: (2 + 3 × 4) × 1.15 = 16.1 GiB, which is about
            // 17,287,243,366 bytes after rounding. The arithmetic runs in double, so a large image
            // count cannot overflow int before the cast.
            return (ulong)Math.Round((BaseGib + (activeVDisks * GibPerVDisk)) * (1.0 + BufferShare) * Gib);
        }
    }
}
