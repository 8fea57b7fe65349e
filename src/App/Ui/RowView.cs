/*
 * Holds the preformatted strings, numbers and states that one server row needs for display, next
 * to the ServerResult it came from. The text fields start as empty strings and Series starts as an
 * empty list, so a row whose values were never filled still has non-null values for drawing.
 */
using System.Collections.Generic;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Farm;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>Display data of one server row.</summary>
    public sealed class RowView
    {
        public string Server;
        public string Ram = "";
        public string Available = "";
        public string AvailablePercent = "";
        public string Subline;
        public MemorySplit? Split;
        public SlotUsage Slots;
        public string StoreReads = "";
        public string StoreReadsRate = "";
        public List<double> Series = new List<double>();
        public ulong CitrixBytes;
        /// <summary>
        /// Byte counts stay raw; formatting is left to the code that draws them.
        /// </summary>
        public ulong CitrixTodayBytes;
        public ulong TotalBytes;
        public double? Mean;
        public string VerdictText = "";
        public string NetworkSent = "";
        public string NetworkSentRate = "";
        public Verdict Verdict;
        public RamVerdict RamState;
        public bool Provisional;
        public bool StoreNa;
        public bool NetworkNa;
        public ServerResult Result;
    }
}
