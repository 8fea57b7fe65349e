/*
 * Checks that every note, verdict, recommendation and failure code has a text in English and
 * German that takes the arguments its callers pass, and checks language choice and missing keys. L
 * keeps the current language as static state, so Dispose calls L.Init() after every test. The
 * assembly attribute stops all test classes from running in parallel, so no test sees the language
 * or environment switched midway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PvsRamHealthCheck.Tests
{
    public class LocalizationTests : IDisposable
    {
        public void Dispose() => L.Init();

        // How many arguments the callers pass with each note (ServerMeasurer, Assessor, Texts).
        private static readonly Dictionary<NoteCode, int> NoteArgs = new Dictionary<NoteCode, int>
        {
            [NoteCode.StoreOnOsDisk] = 1, [NoteCode.StoreNotMeasurableNoDiskMapping] = 1,
            [NoteCode.StoreNotMeasurableNoSmbInstance] = 1, [NoteCode.StoreNotMeasurableSmbCountersMissing] = 1,
            [NoteCode.StoreNotMeasurableUnparsableInstance] = 2, [NoteCode.StoreVolumeMissingOnServer] = 2,
            [NoteCode.MemoryCounterFieldMissing] = 1, [NoteCode.MemoryCountersNotRegistered] = 1,
            [NoteCode.NoStoreConfigured] = 0, [NoteCode.ConnectionFailed] = 1, [NoteCode.QueryFailed] = 1,
            [NoteCode.Cancelled] = 2, [NoteCode.SamplesSkipped] = 1, [NoteCode.StoreInstanceAbsentIntervals] = 3,
            [NoteCode.StoreSmbNoSessionCountedZero] = 1, [NoteCode.NonDedicatedRole] = 1,
            [NoteCode.PvsStreamServiceNotRunning] = 0, [NoteCode.MemoryManagementSoftware] = 1,
            [NoteCode.FarmCacheNotOnServer] = 0, [NoteCode.StoreReadsWarmingUp] = 2, [NoteCode.CacheTurnoverHigh] = 3,
            [NoteCode.SustainedAfterLongUptime] = 2, [NoteCode.ReserveIsMostlyCache] = 6,
            [NoteCode.ReserveIsMostlyCacheStandbyOnly] = 3, [NoteCode.CacheFullNoStoreReads] = 2,
            [NoteCode.MemoryNotUsedAsCache] = 3, [NoteCode.WriteCacheOnServerDetected] = 1,
            [NoteCode.StandbyReprioritized] = 2, [NoteCode.ReserveTightForNextVDisk] = 0, [NoteCode.NotSteadyState] = 1,
            [NoteCode.LoadChangedDuringWindow] = 3, [NoteCode.IncompleteNoStoreMeasurement] = 0,
            [NoteCode.StoreReadsHigh] = 3, [NoteCode.StoreReadsElevated] = 3, [NoteCode.WindowNotStandard] = 2,
            [NoteCode.ComparedRuns] = 3, [NoteCode.SurplusConfirmed] = 3, [NoteCode.SurplusFilledUp] = 2,
            [NoteCode.SurplusPeriodTooShort] = 4, [NoteCode.ComparisonReadFromStore] = 2,
            [NoteCode.StoreReadsDespiteFreeMemory] = 3, [NoteCode.StoreActivity] = 4,
            [NoteCode.ComparisonSingleOutlier] = 3, [NoteCode.ComparedDevices] = 1, [NoteCode.ComparedWindows] = 1,
            [NoteCode.NetworkSent] = 4,
        };

        /// <summary>
        /// Yields each resource key with its argument count, and skips the None values as having no
        /// text. A NoteCode absent from NoteArgs makes the indexer throw and fails the test, so the
        /// table has to grow with the enum.
        /// </summary>
        private static IEnumerable<(string Key, int Args)> EnumKeys()
        {
            foreach (NoteCode c in Enum.GetValues(typeof(NoteCode))) yield return ("Note_" + c, NoteArgs[c]);
            foreach (Verdict v in Enum.GetValues(typeof(Verdict))) yield return ("Verdict_" + v, 0);
            foreach (RamVerdict v in Enum.GetValues(typeof(RamVerdict))) yield return ("Ram_" + v, 0);
            foreach (Recommendation v in Enum.GetValues(typeof(Recommendation)))
                if (v != Recommendation.None) yield return ("Reco_" + v, 0);
            foreach (FailureCode v in Enum.GetValues(typeof(FailureCode)))
                if (v != FailureCode.None) yield return ("Failure_" + v, 0);
        }

        [Theory]
        [InlineData("en")]
        [InlineData("de")]
        public void EveryEnumKeyHasATextThatTakesItsArguments(string language)
        {
            L.Init(language);
            foreach (var (key, count) in EnumKeys())
            {
                // Passes "a0", "a1" and so on, as many as the key expects.
                string text = L.Get(key, Enumerable.Range(0, count).Select(i => (object)("a" + i)).ToArray());
                // A leading "[" marks a key without text, as "[No_Such_Key]" below shows. A "{"
                // left in the text means a placeholder the arguments did not fill.
                Assert.False(text.StartsWith("["), key);
                Assert.DoesNotContain("{", text);
            }
        }

        [Fact]
        public void GermanOnlyWhenAskedAndMissingKeysShowTheirName()
        {
            // Upper-case "DE" still selects German. "fr" has no texts of its own and gives the
            // English one.
            L.Init("DE");
            Assert.Equal("Abbrechen", L.Get("Dlg_Cancel"));
            L.Init("fr");
            Assert.Equal("Cancel", L.Get("Dlg_Cancel"));
            Assert.Equal("[No_Such_Key]", L.Get("No_Such_Key"));
        }
    }
}
