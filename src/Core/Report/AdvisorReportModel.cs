/*
 * Holds the inputs for rendering the advisor report: farm metadata, per-server results, findings
 * and plan lines, plus flags such as compact output.
 */
using System;
using System.Collections.Generic;

using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Report
{
    /// <summary>
    /// Everything the advisor report needs, gathered once here instead of being threaded through
    /// the section builders.
    /// </summary>
    public sealed class AdvisorReportModel
    {
        public string CustomerLabel;

        public FarmInfo Farm;
        /// <summary>
        /// Set to the local time when the model is constructed, not when the report is rendered.
        /// </summary>
        public DateTimeOffset Generated = DateTimeOffset.Now;
        public bool Compact;
        public RetryDelta RetryDelta;

        public List<ServerResult> Results = new List<ServerResult>();
        public List<ReportFinding> Findings = new List<ReportFinding>();
        public List<string> Plan = new List<string>();
        public string ToolVersion = "";
    }

    public sealed class ReportFinding
    {
        /// <summary>
        /// Defaults to empty rather than null, unlike Text.
        /// </summary>
        public string Server = "";
        public string Text;
        public bool Critical;
    }
}
