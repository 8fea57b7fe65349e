using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>
    /// The strings for the view and for the clipboard report. One place for them, so the
    /// report says what the window shows.
    /// </summary>
    public static class Texts
    {
        public static string Verdict(Verdict v)
        {
            // The resource key is built from the enum member's name, so renaming a member also
            // means renaming its text key.
            return L.Get("Verdict_" + v);
        }

        public static string Ram(RamVerdict r)
        {
            return L.Get("Ram_" + r);
        }

        public static string Note(Note n)
        {
            // The note's arguments are passed as the arguments for the text's placeholders, in
            // order.
            return L.Get("Note_" + n.Code, n.Args.Cast<object>().ToArray());
        }

        public static string Failure(FailureCode c)
        {
            // None yields an empty string, so callers can append the result without a check.
            return c == FailureCode.None ? "" : L.Get("Failure_" + c);
        }

        /// <summary>
        /// Why a file cannot be loaded as a measurement. The typed causes first, because
        /// they are the ones the user can act on: a file that is not json, and a measurement
        /// from a version too old to be shown. The exception's own text as the fallback, so a
        /// cause added later still says something.
        /// </summary>
        public static string ReadFailure(Exception ex)
        {
            var read = ex as Core.Report.ResultJson.ReadException;
            if (read == null) return ex.Message;
            switch (read.Reason)
            {
                case Core.Report.ResultJson.ReadFailure.NotJson:
                    return L.Get("Err_OpenNotJson");
                case Core.Report.ResultJson.ReadFailure.NotAMeasurement:
                    return L.Get("Err_OpenNotAMeasurement");
                case Core.Report.ResultJson.ReadFailure.SchemaTooOld:
                    return L.Get("Err_OpenSchemaTooOld", read.FoundSchema, Core.Report.ResultJson.MinimumReadableSchema);
                default:
                    return ex.Message;
            }
        }

        public static string Recommendation(Recommendation r)
        {
            return r == Core.Model.Recommendation.None ? "" : L.Get("Reco_" + r);
        }

        public static string Gb(ulong bytes)
        {
            // One GB here is 2^30 bytes, rounded to whole units. Example: 17,179,869,184 bytes
            // gives "16 GB".
            return (bytes / 1_073_741_824.0).ToString("0", CultureInfo.CurrentCulture) + " GB";
        }

        public static string GbFine(ulong bytes)
        {
            return (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
        }

        public static string Percent(double p)
        {
            return p.ToString("0", CultureInfo.CurrentCulture) + " %";
        }

        public static string MbPerSec(double bps)
        {
            // One MB is 1024 × 1024 bytes. Example: 5,242,880 bytes per second gives "5.0 MB/s".
            return (bps / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.CurrentCulture) + " MB/s";
        }

        /// <summary>
        /// The device column's subline: store and how many vDisks live on it. Failed
        /// and cancelled have no store and say so instead.
        /// </summary>
        public static string StoreSubline(ServerResult r, int streamedVDisks = 0, int siteVDisks = 0)
        {
            // Failed and cancelled results carry no stores, so these checks must come before the
            // store count is read.
            if (r.Status == ResultStatus.Failed) return Failure(r.FailureCode);
            if (r.Status == ResultStatus.Cancelled) return L.Get("Status_Cancelled");
            if (r.Stores.Count == 0) return L.Get("Sub_NoStore");

            string store;
            if (r.Stores.Count == 1)
            {
                var s = r.Stores[0];
                // A local store by its drive, a UNC store by its whole path.
                string where = s.Spec.Kind == StoreKind.Local && s.Spec.Path.Length >= 2 ? s.Spec.Path.Substring(0, 2) : s.Spec.Path;
                store = L.Get(s.Spec.Kind == StoreKind.Unc ? "Sub_StoreUnc" : "Sub_StoreLocal", where);
            }
            else
            {
                store = L.Get("Sub_Stores", r.Stores.Count);
            }

            // "x of y" is shown only when the site's count can contain the streamed count.
            // Otherwise only the streamed count is given.
            if (streamedVDisks > 0 && siteVDisks >= streamedVDisks)
                return store + "  ·  " + L.Get("Sub_VDisksOfStreamed", streamedVDisks, siteVDisks);
            if (streamedVDisks > 0)
                return store + "  ·  " + L.Get("Sub_VDisksStreamed", streamedVDisks);
            // The sum from the store specs is shown only if every store knows its count. One
            // unknown drops the figure rather than showing a partial sum.
            int? vdisks = r.Stores.All(s => s.Spec.VDiskCount.HasValue)
                ? (int?)r.Stores.Sum(s => s.Spec.VDiskCount.Value)
                : null;
            return vdisks.HasValue ? store + "  ·  " + L.Get("Sub_VDisks", vdisks.Value) : store;
        }

        /// <summary>The write cache type's name; a value without one says its number.</summary>
        public static string WriteCacheType(int t)
        {
            switch (t)
            {
                case 0: return L.Get("Wct_0");
                case 1: return L.Get("Wct_1");
                case 3: return L.Get("Wct_3");
                case 4: return L.Get("Wct_4");
                case 6: return L.Get("Wct_6");
                case 7: return L.Get("Wct_7");
                case 9: return L.Get("Wct_9");
                // Any value not listed above is shown by its number.
                default: return L.Get("Wct_Unknown", t);
            }
        }

        public static bool IsServerSideCache(int t)
        {
            return StoreSpec.IsServerSideCache(t);
        }

        /// <summary>
        /// What the decisive store read in the window, in GB; its rate where there is no GB
        /// figure. Comparing two servers, the GB of two different windows are not comparable,
        /// the MB/s is.
        /// </summary>
        public static string StoreReadsCell(ServerResult r)
        {
            if (r.Status != ResultStatus.Completed) return "-";
            // This uses the same store the assessment decides on, so the cell agrees with the
            // verdict beside it.
            var store = WorstStore(r);
            if (store == null) return L.Get("NA");
            return store.ReadBytesInWindow.HasValue
                ? GbFine((ulong)store.ReadBytesInWindow.Value)
                : MbPerSec(store.MeanReadBytesPerSec.Value);
        }

        /// <summary>The rate after a dash, where there is a gigabyte figure to say it of.</summary>
        public static string StoreReadsRateCell(ServerResult r)
        {
            if (r.Status != ResultStatus.Completed) return "";
            var store = WorstStore(r);
            // The rate column stays empty when the main cell already shows the rate, so the rate
            // is never shown twice.
            return store != null && store.ReadBytesInWindow.HasValue ? MbPerSec(store.MeanReadBytesPerSec.Value) : "";
        }

        /// <summary>
        /// What the server sent over its network adapters in the window, for all of them
        /// together. Unrelated to the store reads.
        /// </summary>
        public static string NetworkSentCell(ServerResult r)
        {
            if (r.Status != ResultStatus.Completed) return "-";
            return r.NetworkSentBytesInWindow.HasValue
                ? GbFine((ulong)r.NetworkSentBytesInWindow.Value)
                : L.Get("NA");
        }

        /// <summary>The rate after a dash, as the stores read column states it.</summary>
        public static string NetworkSentRateCell(ServerResult r)
        {
            return r.Status == ResultStatus.Completed && r.MeanNetworkSentBytesPerSec.HasValue
                ? MbPerSec(r.MeanNetworkSentBytesPerSec.Value)
                : "";
        }

        // The store the assessment decides on.
        private static StoreResult WorstStore(ServerResult r)
        {
            return Assessor.DecisiveStore(r);
        }

        // ---- comparison view ----

        public static string ComparisonSubline(ServerComparison c)
        {
            // The free shares are fractions from 0 to 1 and are shown as percentages. Example:
            // 0.235 gives "23.5".
            return L.Get("Sub_Compared", c.Runs, c.Span.TotalDays.ToString("0.#", CultureInfo.CurrentCulture),
                Percent1(c.MinFreeShare * 100), Percent1(c.MaxFreeShare * 100));
        }

        /// <summary>
        /// The comparison's facts, severity-flagged for the card: the findings are flagged,
        /// the bare facts (runs, windows, devices) are not.
        /// </summary>
        public static List<System.Tuple<string, bool>> ComparisonNotes(ServerComparison c)
        {
            // Item2 true flags a finding for the card; false marks a bare fact.
            var list = new List<System.Tuple<string, bool>>();
            list.Add(System.Tuple.Create(Note(new Note(NoteCode.ComparedRuns,
                c.Runs.ToString(CultureInfo.CurrentCulture), c.Span.TotalDays.ToString("0.#", CultureInfo.CurrentCulture),
                string.Join(", ", c.RunTimes.Select(t => t.ToString("g", CultureInfo.CurrentCulture))))), false));

            if (c.WindowsDiffer)
                list.Add(System.Tuple.Create(Note(new Note(NoteCode.ComparedWindows,
                    string.Join(", ", c.WindowMinutes.Select(m => m.ToString("0", CultureInfo.CurrentCulture))))), false));
            if (c.DevicesMoved)
                list.Add(System.Tuple.Create(Note(new Note(NoteCode.ComparedDevices,
                    string.Join(", ", c.DeviceCounts.Select(d => d < 0 ? "?" : d.ToString(CultureInfo.CurrentCulture))))), false));

            // A surplus outcome not listed here adds no note.
            switch (c.Surplus)
            {
                case SurplusOutcome.Confirmed:
                    list.Add(System.Tuple.Create(Note(new Note(NoteCode.SurplusConfirmed,
                        c.Runs.ToString(CultureInfo.CurrentCulture), c.Span.TotalDays.ToString("0.#", CultureInfo.CurrentCulture),
                        Percent1(c.MinFreeShare * 100))), true));
                    break;
                case SurplusOutcome.Filled:
                    list.Add(System.Tuple.Create(Note(new Note(NoteCode.SurplusFilledUp,
                        Percent1(c.MaxFreeShare * 100), Percent1(c.MinFreeShare * 100))), false));
                    break;
                case SurplusOutcome.PeriodTooShort:
                    list.Add(System.Tuple.Create(Note(new Note(NoteCode.SurplusPeriodTooShort,
                        c.Runs.ToString(CultureInfo.CurrentCulture), c.Span.TotalDays.ToString("0.#", CultureInfo.CurrentCulture),
                        RunComparison.MinimumRuns.ToString(CultureInfo.CurrentCulture),
                        RunComparison.MinimumSpan.TotalDays.ToString("0", CultureInfo.CurrentCulture))), false));
                    break;
                case SurplusOutcome.SingleOutlier:
                    list.Add(System.Tuple.Create(Note(new Note(NoteCode.ComparisonSingleOutlier,
                        (c.OutlierBytes / 1_073_741_824.0).ToString("0.0", CultureInfo.CurrentCulture),
                        c.OutlierAt.HasValue ? c.OutlierAt.Value.ToString("g", CultureInfo.CurrentCulture) : "?",
                        c.Runs.ToString(CultureInfo.CurrentCulture))), true));
                    break;
                case SurplusOutcome.ReadFromStore:
                    list.Add(System.Tuple.Create(Note(new Note(NoteCode.ComparisonReadFromStore,
                        c.TooLittleRuns.ToString(CultureInfo.CurrentCulture), c.Runs.ToString(CultureInfo.CurrentCulture))), true));
                    break;
            }

            return list;
        }

        private static string Percent1(double p)
        {
            // The decimal appears only when it is not zero. Example: 12.0 gives "12" and 12.34
            // gives "12.3".
            return p.ToString("0.#", CultureInfo.CurrentCulture);
        }

        public static string Report(Core.Measurement.MeasurementRun run, IReadOnlyList<string> farmLines = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(L.Get("Report_Title"));
            sb.AppendLine(L.Get("Report_Generated", run.FinishedAt.ToString("g", CultureInfo.CurrentCulture)));
            sb.AppendLine(L.Get("Report_Window", run.Options.Duration.TotalMinutes, run.Options.Interval.TotalSeconds, run.Options.SampleCount));
            sb.AppendLine();

            foreach (var r in run.Results)
            {
                sb.Append(r.ComputerName).Append("  [").Append(Verdict(r.Verdict));
                if (r.Provisional) sb.Append(", ").Append(L.Get("Verdict_Provisional"));
                sb.AppendLine("]");
                // The memory line is written only when the total memory is known, that is, greater
                // than zero.
                if (r.TotalPhysicalMemory > 0)
                {
                    sb.Append("  ").Append(L.Get("Col_Ram")).Append(": ").Append(Gb(r.TotalPhysicalMemory));
                    if (r.MeanAvailableBytes.HasValue) sb.Append("   ").Append(L.Get("Col_Available")).Append(": ").Append(GbFine(r.MeanAvailableBytes.Value)).Append(" (").Append(Percent(r.AvailablePercent.Value)).Append(")");
                    sb.AppendLine();
                }

                foreach (var s in r.Stores)
                {
                    sb.Append("  ").Append(s.Spec.Path).Append(": ");
                    // A store that was not measured, or has no mean rate, prints the not-available
                    // text instead of figures.
                    if (s.State != StoreMeasureState.Measured || !s.MeanReadBytesPerSec.HasValue)
                        sb.AppendLine(L.Get("NA"));
                    else if (s.ReadBytesInWindow.HasValue)
                        // GB first, then the rate. The bytes are total reads over the whole
                        // window; a store that has no such figure shows only its rate.
                        sb.AppendLine(GbFine((ulong)s.ReadBytesInWindow.Value) + " ("
                            + MbPerSec(s.MeanReadBytesPerSec.Value) + ", " + Verdict(s.CoverageVerdict) + ")");
                    else
                        sb.AppendLine(MbPerSec(s.MeanReadBytesPerSec.Value) + " (" + Verdict(s.CoverageVerdict) + ")");
                }

                foreach (var n in r.Notes) sb.Append("  - ").AppendLine(Note(n));
                if (r.Recommendation != Core.Model.Recommendation.None)
                    sb.Append("  ").Append(L.Get("Reco_Prefix")).Append(" ").AppendLine(Recommendation(r.Recommendation));
                sb.AppendLine();
            }

            if (farmLines != null) foreach (var l in farmLines) sb.Append("Farm: ").AppendLine(l);

            return sb.ToString();
        }
    }
}
