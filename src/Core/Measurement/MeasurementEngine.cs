/*
 * Runs one measurement across a set of servers. RunAsync first validates the options and the
 * target list, then starts one ServerMeasurer task per target, all at once, sharing the same
 * options, progress sink and cancellation token. It collects the per-server results into a
 * MeasurementRun stamped with start and finish times. The connect and delay functions given to the
 * constructor are passed unchanged to every ServerMeasurer. MeasurementProgress is the shape of
 * the per-server progress reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PvsRamHealthCheck.Core.Cim;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Measurement
{
    /// <summary>
    /// Result of one measurement run.
    /// </summary>
    public sealed class MeasurementRun
    {
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset FinishedAt { get; set; }
        public MeasurementOptions Options { get; set; }
        public List<ServerResult> Results { get; } = new List<ServerResult>();

        /// <summary>
        /// True as soon as any single server result is Cancelled, even when the rest completed.
        /// </summary>
        public bool Cancelled => Results.Any(r => r.Status == ResultStatus.Cancelled);
    }

    /// <summary>
    /// One complete run across every target, independent of the application shell; all servers are measured in parallel.
    /// </summary>
    public sealed class MeasurementEngine
    {
        private readonly Func<string, TimeSpan, ICimQuery> _connect;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        public MeasurementEngine(
            Func<string, TimeSpan, ICimQuery> connect = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            // With no connect function, MmiCimQuery.Connect is used; a null delay stays null and
            // goes to ServerMeasurer as is.
            _connect = connect ?? ((name, to) => MmiCimQuery.Connect(name, to));
            _delay = delay;
        }

        public async Task<MeasurementRun> RunAsync(
            IEnumerable<ServerTarget> targets,
            MeasurementOptions options,
            IProgress<MeasurementProgress> progress = null,
            CancellationToken ct = default)
        {
            options.Validate();
            var list = targets.ToList();
            if (list.Count == 0) throw new ArgumentException("No targets.", nameof(targets));
            // Names are compared case-insensitively, so "SRV01" and "srv01" are duplicates, and
            // the run throws before any connection is opened.
            var dupe = list.GroupBy(t => t.ComputerName, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (dupe != null) throw new ArgumentException("Duplicate target: " + dupe.Key, nameof(targets));

            var run = new MeasurementRun { StartedAt = DateTimeOffset.Now, Options = options };
            var measurer = new ServerMeasurer(_connect, _delay);
            // Every task is started before any is awaited. WhenAll returns results in target-list
            // order. If any task throws, the await rethrows and no run is returned.
            var tasks = list.Select(t => measurer.MeasureAsync(t, options, progress, ct)).ToList();
            var results = await Task.WhenAll(tasks).ConfigureAwait(false);
            run.Results.AddRange(results);
            run.FinishedAt = DateTimeOffset.Now;
            return run;
        }
    }

    public sealed class MeasurementProgress
    {
        public string ComputerName { get; set; }
        public ProgressStage Stage { get; set; }
        public int SamplesDone { get; set; }
        public int SamplesPlanned { get; set; }
        public Sample LatestSample { get; set; }
    }
}
