/*
 * Runs the real MeasurementEngine against this machine under two names plus one name that cannot
 * resolve, then assesses the run. It also checks cancellation through the delay hook and asks
 * ServerInventory for memory. The injected delay is the only hook into the sample loop: it
 * shortens the wait between samples and, in the cancel test, cancels the token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    // Runs through MeasurementEngine's own connection (the CIM stand-in answers this machine);
    // only the delay between samples is shortened.
    public class MeasurementTests
    {
        /// <summary>
        /// The .invalid top-level domain is reserved and never resolves, so connecting to this name
        /// always fails.
        /// </summary>
        private const string Unreachable = "pvs-offline.invalid";

        /// <summary>
        /// Replaces the wait between samples with 5 ms that still honours the token.
        /// </summary>
        private static MeasurementEngine Engine() => new MeasurementEngine(delay: (t, ct) => Task.Delay(5, ct));

        private static ServerTarget Target(string name, params string[] stores)
        {
            var t = new ServerTarget(name);
            t.Stores.AddRange(stores.Select(s => new StoreSpec(s)));
            return t;
        }

        [Fact]
        public async Task ThisMachineIsMeasuredAndAnUnreachableNameFails()
        {
            // localhost and the machine name reach the same computer, and both stores lie on C:,
            // so SharesDiskWithOs is expected. Results follow the order of the targets, which
            // Take(2) and index 2 rely on.
            var run = await Engine().RunAsync(new[]
            {
                Target("localhost", @"C:\Store"), Target(Environment.MachineName, @"C:\PVS"), Target(Unreachable),
            }, new MeasurementOptions());
            // Assess sets the verdicts that the loop then expects to be neither Unassessed nor
            // Incomplete.
            new Assessor().Assess(run);

            foreach (var r in run.Results.Take(2))
            {
                Assert.Equal(ResultStatus.Completed, r.Status);
                Assert.Equal(r.PlannedSamples, r.Samples.Count);
                Assert.True(r.TotalPhysicalMemory > 0);
                Assert.NotNull(r.MeanAvailableBytes);
                Assert.NotNull(r.MeanStandbyNormalBytes);
                Assert.NotNull(r.NetworkAdapter);
                var store = r.Stores.Single();
                Assert.Equal(StoreMeasureState.Measured, store.State);
                Assert.True(store.SharesDiskWithOs);
                Assert.NotEqual(Verdict.Unassessed, r.Verdict);
                Assert.NotEqual(Verdict.Incomplete, r.Verdict);
            }
            var failed = run.Results[2];
            Assert.Equal(ResultStatus.Failed, failed.Status);
            Assert.Equal(FailureCode.Unreachable, failed.FailureCode);
        }

        [Fact]
        public async Task CancellingEndsTheRunCancelled()
        {
            using (var cts = new CancellationTokenSource())
            {
                // Cancels the token before awaiting Task.Delay with it, so the first wait throws
                // OperationCanceledException.
                var engine = new MeasurementEngine(delay: async (t, ct) => { cts.Cancel(); await Task.Delay(5, ct); });
                var run = await engine.RunAsync(new[] { Target("localhost") }, new MeasurementOptions(), null, cts.Token);
                Assert.True(run.Cancelled);
                Assert.Equal(ResultStatus.Cancelled, run.Results.Single().Status);
            }
        }

        [Fact]
        public async Task InventoryKnowsThisMachineOnly()
        {
            // The answers come back in the order of the names passed.
            var memory = await new ServerInventory().MemoryOfAsync(new[] { Environment.MachineName, Unreachable });
            Assert.True(memory[0].Known);
            Assert.False(memory[1].Known);
        }
    }
}
