/*
 * Pairs a result and sample number with the time the step falls due.
 */
using System;

namespace PvsRamHealthCheck.Core.Report {
    public struct PlaybackStep {
        public int Result;
        public int Sample;
        public TimeSpan Due;
    }
}
