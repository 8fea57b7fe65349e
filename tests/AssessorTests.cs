/*
 * Tests of the Assessor's store bands, of how an unmeasurable store turns a server's verdict to
 * Incomplete, and of RamVerdictRule. Each test builds a ServerResult by hand with only the fields
 * its case needs.
 */
using System;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    public class AssessorTests
    {
        private const double Mb = 1024 * 1024;

        /// <summary>
        /// Local stores are green below 1 MB/s, yellow from 1 through 9, and red above. UNC stores
        /// switch to yellow at 0.5 MB/s, and 4.51 is already red.
        /// </summary>
        [Theory]
        [InlineData(StoreKind.Local, 0.99, Verdict.Green)]
        [InlineData(StoreKind.Local, 1.0, Verdict.Yellow)]
        [InlineData(StoreKind.Local, 9.0, Verdict.Yellow)]
        [InlineData(StoreKind.Local, 9.01, Verdict.Red)]
        [InlineData(StoreKind.Unc, 0.49, Verdict.Green)]
        [InlineData(StoreKind.Unc, 0.5, Verdict.Yellow)]
        [InlineData(StoreKind.Unc, 4.51, Verdict.Red)]
        public void StoreBoundsDependOnTheStoreKind(StoreKind kind, double mbPerSec, Verdict expected)
        {
            Assert.Equal(expected, new Assessor().AssessStore(kind, mbPerSec * Mb));
        }

        [Fact]
        public void UnmeasuredStoreMakesTheServerIncomplete()
        {
            var r = new ServerResult { ComputerName = "pvs01", TotalPhysicalMemory = 1000, MeanAvailableBytes = 300 };
            // At 20 MB/s this store is red on its own, yet the second, unmeasurable store decides
            // the server's verdict.
            r.Stores.Add(new StoreResult { Spec = new StoreSpec(@"D:\a"), State = StoreMeasureState.Measured, MeanReadBytesPerSec = 20 * Mb });
            r.Stores.Add(new StoreResult { Spec = new StoreSpec(@"D:\b"), State = StoreMeasureState.NotMeasurable });

            new Assessor().Assess(r);

            Assert.Equal(Verdict.Incomplete, r.Verdict);
            Assert.Equal(Verdict.Red, r.Stores[0].CoverageVerdict);
            Assert.Contains(r.Notes, n => n.Code == NoteCode.IncompleteNoStoreMeasurement);
        }

        [Theory]
        [InlineData(Verdict.Yellow)]
        [InlineData(Verdict.Red)]
        public void ReadingStoresOnTheGridMeansTooLittleRam(Verdict coverage)
        {
            var r = new ServerResult { CoverageVerdict = coverage };
            // These are empty 15-second samples up to the standard count; the coverage verdict set
            // above is the case being varied.
            for (int i = 0; i < MeasurementOptions.StandardSampleCount; i++)
                r.Samples.Add(new Sample { IntervalSeconds = 15 });

            Assert.Equal(RamVerdict.TooLittle, RamVerdictRule.Evaluate(r));
        }

        [Fact]
        public void FallingReadsAboveTheWarmUpTurnoverStillMeanTooLittleRam()
        {
            const double Gb = 1024 * Mb;
            // Standby of 40 GB plus 10 GB of cache makes the 50 GB that the reads are set against.
            var r = new ServerResult { ComputerName = "pvs01", TotalPhysicalMemory = (ulong)(64 * Gb),
                MeanAvailableBytes = (ulong)(40 * Gb), MeanStandbyNormalBytes = (ulong)(40 * Gb), MeanCacheBytes = (ulong)(10 * Gb) };
            r.Stores.Add(new StoreResult { Spec = new StoreSpec(@"D:\Store"), State = StoreMeasureState.Measured, MeanReadBytesPerSec = 2.6 * Mb });
            // Reads fall from 4 to 1.2 MB/s over 15 minutes: about 2.3 GB against a 50 GB cache, a turnover near 5 %.
            for (int i = 0; i < 60; i++)
            {
                var x = new Sample { IntervalSeconds = 15 };
                // The reads fall linearly: i = 0 gives 4 MB/s and i = 59 gives 4 - 2.8 = 1.2 MB/s,
                // averaging the 2.6 MB/s set as the store's mean.
                x.Stores[@"D:\Store"] = new StoreSample { ReadBytesPerSec = (4 - i * 2.8 / 59) * Mb };
                r.Samples.Add(x);
            }

            new Assessor().Assess(r);

            Assert.DoesNotContain(r.Notes, n => n.Code == NoteCode.StoreReadsWarmingUp);
            // 2.6 MB/s sits in the local store's yellow band, while the RAM verdict is still
            // TooLittle.
            Assert.Equal((Verdict.Yellow, RamVerdict.TooLittle), (r.Verdict, r.RamVerdict));
        }
    }
}
