/*
 * Paints a table of server results, one fixed-height row per RowView, under a header row. When any
 * row carries a memory split, a legend goes under the last row. SetRows stores the rows and sizes
 * the control to them; OnPaint lays out the columns with ColumnLefts and passes each cell to a
 * drawing method for its column. The hit tests used for tooltips and clicks rebuild the same
 * column layout and StripGeometry, so what the mouse finds matches what was painted. A left click
 * on the read-history column raises StripClicked with that row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui
{
    public sealed class ResultTable : Control
    {
        /// <summary>
        /// Layout heights in pixels. SetRows and RowAt both rely on every row being exactly
        /// RowHeight tall.
        /// </summary>
        public const int HeaderHeight = 30;
        public const int RowHeight = 66;
        public const int LegendHeight = 26;
        private const int EdgeWidth = 3;
        private const int PadX = 12;
        private const int StripH = 40;
        private const int BarW = 6;
        private const int BarGap = 2;

        // Column widths (px). The first column takes whatever is left over.
        private static readonly int[] FixedWidths = { 0, 170, 120, 120, 120, 100, 140 };
        /// <summary>
        /// Alignment for each column, indexed like FixedWidths. Only the header row uses it;
        /// DrawRow chooses the alignment of row cells itself.
        /// </summary>
        private static readonly bool[] RightAligned = { false, false, true, true, true, true, true };
        private const int MemBarH = 13;
        /// <summary>
        /// Text of the tooltip now showing, or null. OnMouseMove compares against it and shows the
        /// tooltip only when the text changes.
        /// </summary>
        private string _tipText;
        private string[] _headers;
        /// <summary>
        /// The language the cached _headers were built for.
        /// </summary>
        private string _headerLanguage;
        private readonly ToolTip _tip = new ToolTip
        {
            InitialDelay = 200,
            ReshowDelay = 100
        };
        private bool _showLegend;

        /// <summary>
        /// Never null: it starts empty, and SetRows replaces it with a new list.
        /// </summary>
        private List<RowView> _rows = new List<RowView>();

        public ResultTable()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Surface;
            // Until SetRows runs, the height leaves room for the header and one row.
            Height = HeaderHeight + RowHeight;
        }

        public void SetRows(IEnumerable<RowView> rows)
        {
            // The sequence is copied into a list, so later changes to the caller's collection do
            // not show; a null argument throws.
            _rows = rows.ToList();
            // The legend only explains memory splits; without one it is left out.
            _showLegend = _rows.Any(r => r.Split != null);
            // Example: three rows with a split give 30 + 3 × 66 + 26 = 254. With no rows, one row
            // of height is still kept for the empty message.
            int wanted = HeaderHeight + Math.Max(1, _rows.Count) * RowHeight
                         + (_showLegend ? LegendHeight : 0);
            if (Height != wanted) Height = wanted;
            Invalidate();
        }

        private bool ShowLegend { get { return _showLegend; } }

        /// <summary>Header wording, in the active report language. Cached so a
        /// repaint does not rebuild seven strings.</summary>
        private string[] Headers
        {
            get
            {
                // The headers are rebuilt only when L.Language differs from the language they were
                // built in. Their order must match the column order that OnPaint uses.
                if (_headers == null
                    || _headerLanguage != L.Language)
                {
                    _headerLanguage = L.Language;
                    _headers = new[]
                    {
                        L.Get("Col_Server"),
                        L.Get("Col_Memory"),
                        L.Get("Col_StoreReads"),
                        L.Get("Col_Network"),
                        L.Get("Col_Window"),
                        L.Get("Col_Citrix"),
                        L.Get("Ram_Column")
                    };
                    for (int i = 0; i < _headers.Length; i++)
                        _headers[i] = _headers[i].ToUpperInvariant();
                }
                return _headers;
            }
        }

        private int[] ColumnLefts(out int[] widths)
        {
            // Cloned, so filling in the flexible first width never changes the shared FixedWidths.
            widths = (int[])FixedWidths.Clone();
            int others = widths.Skip(1).Sum();
            // The fixed columns add up to 770. At Width 1000 the server column gets 230, and the
            // lefts are 0, 230, 400, 520, 640, 760 and 860. Below a width of 950 the server column
            // stays at 180, and the last columns run past the right edge.
            widths[0] = Math.Max(180, Width - others);
            int[] lefts = new int[widths.Length];
            int x = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                lefts[i] = x;
                x += widths[i];
            }
            return lefts;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Surface);

            int[] lefts, widths;
            lefts = ColumnLefts(out widths);

            // header
            using (var bg = new SolidBrush(Theme.HeaderBg))
                g.FillRectangle(bg, 0, 0, Width, HeaderHeight);
            using (var pen = new Pen(Theme.Line))
                g.DrawLine(pen, 0, HeaderHeight - 1, Width, HeaderHeight - 1);
            string[] headers = Headers;
            for (int i = 0; i < headers.Length; i++)
                DrawText(g, headers[i], Theme.UiLabel, Theme.Ink3,
                         CellRect(lefts[i], widths[i], 0, HeaderHeight),
                         RightAligned[i], true);

            // With no rows, only the header and a message are drawn, and no legend.
            if (_rows.Count == 0)
            {
                DrawText(g, L.Get("Table_Empty"),
                         Theme.Ui, Theme.Ink3,
                         new Rectangle(15, HeaderHeight, Width - 24, RowHeight), false, true);
                return;
            }

            int y = HeaderHeight;
            foreach (RowView row in _rows)
            {
                DrawRow(g, row, y, lefts, widths);
                y += RowHeight;
            }
            // The legend starts under the memory column, below the last row, in the space SetRows
            // reserved with LegendHeight.
            if (ShowLegend)
                DrawLegend(g, new Rectangle(lefts[1] + PadX, y, Width - lefts[1] - PadX, LegendHeight));
        }

        /// <summary>Swatches naming the segments of the memory bar.</summary>
        private static void DrawLegend(Graphics g, Rectangle area)
        {
            // The order and colours match the segments in DrawMemoryBar.
            var entries = new[]
            {
                new { Color = Theme.MemOs,           Key = "Mem_Os" },
                new { Color = Theme.MemCacheResident, Key = "Mem_CacheResident" },
                new { Color = Theme.MemCacheStandby,  Key = "Mem_CacheStandby" },
                new { Color = Theme.MemFree,          Key = "Mem_Free" }
            };
            int x = area.X;
            int y = area.Y + 7;
            foreach (var entry in entries)
            {
                using (var brush = new SolidBrush(entry.Color))
                    g.FillRectangle(brush, x, y, 11, 11);
                using (var pen = new Pen(Theme.Line))
                    g.DrawRectangle(pen, x, y, 11, 11);
                // Steps past the 11 px swatch and a 4 px gap.
                x += 15;
                string text = L.Get(entry.Key);
                int w = TextRenderer.MeasureText(g, text, Theme.UiSmall).Width;
                TextRenderer.DrawText(g, text, Theme.UiSmall, new Point(x, y - 1), Theme.Ink2,
                                      TextFormatFlags.NoPadding);
                x += w + 18;
                // This is checked after drawing. An entry that starts in time is drawn in full,
                // and the rest are dropped once x passes 40 px before the right edge.
                if (x > area.Right - StripH) break;
            }
        }

        /// <summary>
        /// Draws one row with its top at y; the positions below are offsets from y within the 66 px
        /// row.
        /// </summary>
        private void DrawRow(Graphics g, RowView r, int y, int[] lefts, int[] widths)
        {
            // separator
            using (var pen = new Pen(Theme.LineSoft))
                g.DrawLine(pen, 0, y + RowHeight - 1, Width, y + RowHeight - 1);
            // verdict edge
            using (var b = new SolidBrush(Theme.VerdictColor(r.Verdict)))
                g.FillRectangle(b, 0, y, EdgeWidth, RowHeight - 1);

            // server + subline
            var server = new Rectangle(lefts[0] + EdgeWidth + PadX,
                                       y + 15, widths[0] - EdgeWidth - 24, 20);
            DrawText(g, r.Server ?? "", Theme.Ui, Theme.Ink, server, false, false);

            var subline = new Rectangle(server.X, y + 36, server.Width, 16);
            DrawText(g, r.Subline ?? "", Theme.UiSmall, Theme.Ink3, subline, false, false);

            // memory split
            DrawMemory(g, r, CellRect(lefts[1], widths[1], y, RowHeight));

            // mean reads (+ per-second rate underneath)
            Rectangle rCell = CellRect(lefts[2], widths[2], y, RowHeight);
            // A value that is not available is shown dimmed in the small font instead of the
            // monospaced one.
            Font rFont = r.StoreNa ? Theme.UiSmall : Theme.Mono;
            Color rColor = r.StoreNa ? Theme.Ink3 : Theme.Ink;
            // Without a rate the value is centred in the whole cell; with a rate, the value and
            // the rate are stacked at y+16 and y+35.
            if (string.IsNullOrEmpty(r.StoreReadsRate))
                DrawText(g, r.StoreReads, rFont, rColor, rCell, true, true);
            else
            {
                DrawText(g, r.StoreReads, rFont, rColor,
                         new Rectangle(rCell.X, y + 16, rCell.Width, 18), true, true);
                DrawText(g, r.StoreReadsRate, Theme.UiSmall, Theme.Ink3,
                         new Rectangle(rCell.X, y + 35, rCell.Width, 16), true, true);
            }

            // network: mean bytes sent (+ rate)
            Rectangle nCell = CellRect(lefts[3], widths[3], y, RowHeight);
            Font nFont = r.NetworkNa ? Theme.UiSmall : Theme.Mono;
            Color nColor = r.NetworkNa ? Theme.Ink3 : Theme.Ink;
            if (string.IsNullOrEmpty(r.NetworkSentRate))
                DrawText(g, r.NetworkSent, nFont, nColor, nCell, true, true);
            else
            {
                DrawText(g, r.NetworkSent, nFont, nColor,
                         new Rectangle(nCell.X, y + 16, nCell.Width, 18), true, true);
                DrawText(g, r.NetworkSentRate, Theme.UiSmall, Theme.Ink3,
                         new Rectangle(nCell.X, y + 35, nCell.Width, 16), true, true);
            }

            DrawStrip(g, r, CellRect(lefts[4], widths[4], y, RowHeight));
            DrawCitrix(g, r, CellRect(lefts[5], widths[5], y, RowHeight));

            // verdict: as text as well as colour
            Rectangle vCell = CellRect(lefts[6], widths[6], y, RowHeight);
            // The verdict colour comes from RamColor, which takes both the RAM state and the
            // verdict.
            if (r.Provisional)
            {
                // A provisional verdict says so underneath.
                var v1 = new Rectangle(vCell.X, y + 16, vCell.Width, 18);
                var v2 = new Rectangle(vCell.X, y + 35, vCell.Width, 16);
                DrawText(g, r.VerdictText.ToUpperInvariant(), Theme.UiLabel,
                         Theme.RamColor(r.RamState, r.Verdict), v1, true, true);
                DrawText(g, L.Get("Verdict_Provisional"),
                         Theme.UiSmall, Theme.Ink3, v2, true, true);
            }
            else
                DrawText(g, r.VerdictText.ToUpperInvariant(), Theme.UiLabel,
                         Theme.RamColor(r.RamState, r.Verdict), vCell, true, true);
        }

        private static void DrawMemory(Graphics g, RowView r, Rectangle cell)
        {
            if (r.Split == null)
            {
                // No split: total and available side by side, each in half the cell.
                int half = cell.Width / 2;
                DrawText(g, r.Ram, Theme.Mono, Theme.Ink,
                         new Rectangle(cell.X, cell.Y, half - 6, cell.Height), true, true);
                var right = new Rectangle(cell.X + half, cell.Y, cell.Width - half, cell.Height);
                if (!string.IsNullOrEmpty(r.AvailablePercent))
                {
                    // The percentage is pinned to the right edge of the right half. The available
                    // figure is then right-aligned in the space left over, 6 px clear of the
                    // percentage.
                    Size pctSize = TextRenderer.MeasureText(g, r.AvailablePercent, Theme.MonoSmall);
                    DrawText(g, r.AvailablePercent, Theme.MonoSmall, Theme.Ink3,
                             new Rectangle(right.Right - pctSize.Width, right.Y,
                                           pctSize.Width, right.Height), true, true);
                    right.Width -= pctSize.Width + 6;
                }
                DrawText(g, r.Available, Theme.Mono, Theme.Ink, right, true, true);
                return;
            }

            // With a split, total and free share the top line (total on the left, free on the
            // right); the bar sits at +27 and the cache sum at +44.
            MemorySplit s = r.Split.Value;
            var totalRect = new Rectangle(cell.X, cell.Y + 8, cell.Width, 15);
            DrawText(g, Texts.Gb(s.Total), Theme.MonoSmall, Theme.Ink3, totalRect, false, true);
            // Under 1 % free on a red row is shown in the bad colour.
            DrawText(g, L.Get("Mem_FreeValue", Texts.GbFine(s.Free)), Theme.Mono,
                     s.Free < s.Total / 100 && r.Verdict == Verdict.Red ? Theme.Bad : Theme.Ink,
                     totalRect, true, true);

            var bar = new Rectangle(cell.X, cell.Y + 27, cell.Width, MemBarH);
            DrawMemoryBar(g, s, bar);

            // When the resident cache is not known, only the standby part can be summed, so a
            // different text is used.
            DrawText(g, s.ResidentCacheKnown
                ? L.Get("Mem_CacheSum", Texts.GbFine(s.CacheTotal))
                : L.Get("Mem_CacheSumStandbyOnly", Texts.GbFine(s.CacheStandby)),
                     Theme.UiSmall, Theme.Ink3,
                     new Rectangle(cell.X, cell.Y + 44, cell.Width, 14), false, true);
        }

        /// <summary>Total bar split by ownership: OS and processes, resident
        /// cache, standby cache, free.</summary>
        public static void DrawMemoryBar(Graphics g, MemorySplit s, Rectangle bar)
        {
            var segments = new[]
            {
                new { Color = Theme.MemOs,           Bytes = s.OsAndProcesses },
                new { Color = Theme.MemCacheResident, Bytes = s.CacheResident },
                new { Color = Theme.MemCacheStandby,  Bytes = s.CacheStandby },
                new { Color = Theme.MemFree,          Bytes = s.Free }
            };
            // x is kept as a double so the segment widths do not add up rounding errors.
            double x = bar.X;
            for (int i = 0; i < segments.Length; i++)
            {
                // The last segment, free, takes whatever remains up to bar.Right, so the bar
                // always ends at its edge. Example: on a 146 px bar with shares 0.5, 0.2 and 0.1,
                // the first three take 73, 29.2 and 14.6 px, and free gets the remaining 29.2.
                double w = i == segments.Length - 1
                    ? bar.Right - x
                    : bar.Width * s.Share(segments[i].Bytes);
                // Zero-width segments are skipped; if the earlier shares already fill the bar,
                // free gets nothing.
                if (w <= 0) continue;
                using (var brush = new SolidBrush(segments[i].Color))
                    g.FillRectangle(brush, (float)x, bar.Y, (float)Math.Max(w, 0), bar.Height);
                x += w;
            }
            // Width − 1 and Height − 1 are used because DrawRectangle covers one pixel beyond the
            // given size; this keeps the outline inside the bar.
            using (var pen = new Pen(Theme.Line))
                g.DrawRectangle(pen, bar.X, bar.Y, bar.Width - 1, bar.Height - 1);
        }

        public static string MemoryTip(MemorySplit s)
        {
            // Both resource strings receive the same six values in this order, whether or not each
            // string uses them all.
            return L.Get(s.ResidentCacheKnown
                ? "Mem_Tip"
                : "Mem_TipNoResident",
                       Texts.GbFine(s.Total), Texts.GbFine(s.OsAndProcesses),
                       Texts.GbFine(s.CacheResident), Texts.GbFine(s.CacheStandby),
                       Texts.GbFine(s.Free), Texts.GbFine(s.CacheTotal));
        }

        private static void DrawStrip(Graphics g, RowView r, Rectangle cell)
        {
            // A row with no samples shows "-".
            if (r.Series.Count == 0)
            {
                DrawText(g, "-", Theme.UiSmall, Theme.Ink3, cell, true, true);
                return;
            }

            double peak = r.Series.Max();
            // This 0.05 threshold must stay the same as the one in HitStrip, which uses it to
            // decide whether samples can be hovered.
            if (peak < 0.05)
            {
                // Next to no reads: say so instead of drawing bars of noise.
                var label = new Rectangle(cell.X, cell.Y + 14, cell.Width, 18);
                var count = new Rectangle(cell.X, cell.Y + 33, cell.Width, 16);
                DrawText(g, L.Get("Strip_NoReads"), Theme.Ui,
                         Theme.Ink2, label, true, true);
                DrawText(g, L.Get("Strip_Samples", r.Series.Count),
                         Theme.UiSmall, Theme.Ink3, count, true, true);
                return;
            }

            int n = r.Series.Count;
            var geo = StripGeometry(cell, n);
            int x0 = geo.Left;
            // Centres the 40 px strip vertically, then moves it 2 px lower. In a 66 px cell, baseY
            // is cell.Y + 55 and the top of the strip is cell.Y + 15.
            int baseY = cell.Y + (cell.Height + StripH) / 2 + 2;
            // Scaling to 1.15 × the larger of peak and mean leaves headroom. The tallest bar
            // reaches about 35 of the 40 px, and the mean line stays inside the strip even when
            // the mean is above the peak.
            double scale = Math.Max(peak, r.Mean ?? 0) * 1.15;

            Color fill = Theme.VerdictDim(r.Verdict);
            Color line = Theme.VerdictColor(r.Verdict);
            // Green and incomplete rows use neutral colours, so only rows with another verdict are
            // drawn in the verdict colour.
            if (r.Verdict == Verdict.Green || r.Verdict == Verdict.Incomplete)
            {
                fill = Theme.LineSoft;
                line = Theme.Ink2;
            }

            using (var axis = new Pen(Theme.LineSoft))
                g.DrawLine(axis, x0, baseY, x0 + geo.Width, baseY);
            using (var brush = new SolidBrush(fill))
            {
                for (int i = 0; i < n; i++)
                {
                    // Every bar is at least 1 px high, so no sample is invisible.
                    int h = Math.Max(1, (int)Math.Round(r.Series[i] / scale * StripH));
                    g.FillRectangle(brush, x0 + (float)(i * geo.Pitch), baseY - h,
                                    geo.Bar, h);
                }
            }
            if (r.Mean.HasValue)
            {
                int meanY = baseY - (int)Math.Round(r.Mean.Value / scale * StripH);
                using (var pen = new Pen(line, 1.5f))
                    g.DrawLine(pen, x0, meanY, x0 + geo.Width, meanY);
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            // The peak and mean labels sit right-aligned in the space left of the strip, 6 px from
            // it, at the strip's top and bottom.
            var peakRect = new Rectangle(cell.X, baseY - StripH - 2,
                                         x0 - cell.X - 6, 14);
            DrawText(g, L.Get("Strip_Peak", peak.ToString("0.0", culture)), Theme.UiSmall, Theme.Ink3, peakRect,
                     true, false);
            var meanRect = new Rectangle(cell.X, baseY - 14,
                                         x0 - cell.X - 6, 14);
            if (r.Mean.HasValue)
                DrawText(g, L.Get("Strip_Mean", r.Mean.Value.ToString("0.0", culture)), Theme.UiSmall,
                         line, meanRect, true, false);
        }

        /// <summary>Strip geometry shared by painting and hit testing: left
        /// edge, width, bar width and pitch.</summary>
        private static (int Left, int Width, float Bar, double Pitch) StripGeometry(Rectangle cell, int n)
        {
            // The strip is as wide as its bars need (n × 8 − 2). That width is capped at the cell
            // width minus 44, never below 40, and the strip is right-aligned in the cell. With a
            // 96 px cell, 5 samples give width 38, pitch 7.6 and bars 6 wide; 30 samples give
            // width 52 and a pitch of about 1.73, with bars that wide and no gap.
            int width = Math.Min(Math.Max(StripH, cell.Width - 44),
                                 n * (BarW + BarGap) - BarGap);
            // Fit, do not overflow: many samples narrow the bars instead of
            // widening the strip.
            double pitch = n > 1 ? (double)width / n : width;
            // Above a 3 px pitch, one pixel is left between bars. At narrower pitches the bars
            // touch, but they are never under 1 px wide.
            float bar = (float)Math.Max(1, Math.Min(BarW, pitch - (pitch > 3 ? 1 : 0)));
            return (cell.Right - width, width, bar, pitch);
        }

        /// <summary>
        /// Raised by OnMouseClick with the row whose read-history cell was left-clicked, including
        /// rows that show no reads.
        /// </summary>
        public event EventHandler<RowView> StripClicked;

        // Citrix usage: the figure, what remains of total memory, and today's
        // figure when it is lower, stacked and centred in the cell.
        private static void DrawCitrix(Graphics g, RowView r, Rectangle cell)
        {
            // A row with no Citrix figure shows "-".
            if (r.CitrixBytes == 0)
            {
                DrawText(g, "-", Theme.UiSmall, Theme.Ink3, cell, true, true);
                return;
            }

            // Needing more than the host has in total is the real shortfall.
            bool exceeds = r.TotalBytes > 0 && r.TotalBytes < r.CitrixBytes;
            // Today's figure is shown only when it is known and lower than the main figure.
            bool useToday = r.CitrixTodayBytes > 0 && r.CitrixTodayBytes < r.CitrixBytes;
            bool hasTotal = r.TotalBytes > 0;

            int lines = 1 + (hasTotal ? 1 : 0) + (useToday ? 1 : 0);
            // Centres the stack: an 18 px main line plus 16 px for each extra line. With three
            // lines the block is 50 px tall and starts 8 px down a 66 px cell.
            int top = cell.Y + (cell.Height - (18 + 16 * (lines - 1))) / 2;

            DrawText(g, Texts.Gb(r.CitrixBytes), Theme.Mono,
                     exceeds ? Theme.Bad : Theme.Ink,
                     new Rectangle(cell.X, top, cell.Width, 18), true, true);
            top += 18;

            if (hasTotal)
            {
                // What remains of total memory; negative when Citrix needs more.
                double rem = (double)r.TotalBytes - r.CitrixBytes;
                // The subtraction is done in double so a shortfall comes out negative. The sign is
                // written by hand and Gb gets the magnitude, so a 32 GB total against 40 GB needed
                // gives "-" followed by Gb of 8 GB.
                string remText = rem < 0 ? "-" : "+";
                remText += Texts.Gb((ulong)Math.Abs(rem));
                DrawText(g, remText, Theme.UiSmall, exceeds ? Theme.Bad : Theme.Ink3,
                         new Rectangle(cell.X, top, cell.Width, 16), true, true);
                top += 16;
            }

            if (useToday)
            {
                // Today's figure is judged on its own: it can fit in total memory while the main
                // figure does not.
                bool todayExceeds = r.TotalBytes > 0 && r.TotalBytes < r.CitrixTodayBytes;
                string todayText = L.Get("Cell_CitrixToday",
                                        Texts.Gb(r.CitrixTodayBytes));
                DrawText(g, todayText, Theme.UiSmall,
                         todayExceeds ? Theme.Bad : Theme.Ink3,
                         new Rectangle(cell.X, top, cell.Width, 16), true, true);
            }
        }

        private int RowAt(int y)
        {
            // Above the header there is no row. Below the last row the index reaches _rows.Count
            // or more, which callers reject.
            if (y < HeaderHeight) return -1;
            return (y - HeaderHeight) / RowHeight;
        }

        private bool HitStrip(int x, int y, out RowView row, out int sampleIndex)
        {
            row = null;
            sampleIndex = -1;
            int idx = RowAt(y);
            if (idx < 0 || idx >= _rows.Count) return false;
            RowView candidate = _rows[idx];

            int[] lefts, widths;
            lefts = ColumnLefts(out widths);
            Rectangle cell = CellRect(lefts[4], widths[4], HeaderHeight + idx * RowHeight, RowHeight);
            // Any x inside the read-history cell counts, including the label area left of the
            // bars. So row is returned even when no sample is under the cursor.
            if (x < cell.X || x > cell.Right || candidate.Series.Count == 0) return false;
            row = candidate;

            // Samples can only be hit when bars are drawn, using the same 0.05 test as DrawStrip;
            // otherwise sampleIndex stays −1.
            if (candidate.Series.Max() >= 0.05)
            {
                var geo = StripGeometry(cell, candidate.Series.Count);
                // Example: with Left at 100 and a pitch of 7.6, x = 117 falls on sample 2. An x
                // left of Left gives a negative index, which the next test rejects.
                int i = (int)Math.Floor((x - geo.Left) / geo.Pitch);
                if (x >= geo.Left && i >= 0 && i < candidate.Series.Count)
                    sampleIndex = i;
            }
            return true;
        }

        private bool HitMemory(int x, int y, out MemorySplit split)
        {
            split = default(MemorySplit);
            int idx = RowAt(y);
            // Only rows with a split have a memory tooltip.
            if (idx < 0 || idx >= _rows.Count || _rows[idx].Split == null) return false;
            int[] lefts, widths;
            lefts = ColumnLefts(out widths);
            Rectangle cell = CellRect(lefts[1], widths[1], HeaderHeight + idx * RowHeight, RowHeight);
            if (x < cell.X || x > cell.Right) return false;
            split = _rows[idx].Split.Value;
            return true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string tip = null;
            RowView row;
            int i;
            bool onStrip = HitStrip(e.X, e.Y, out row, out i);
            // A sample tooltip takes priority over the memory one; the sample number is shown
            // counting from 1.
            if (onStrip && i >= 0)
                tip = L.Get("Strip_Tip",
                          i + 1, row.Series[i].ToString("0.00", CultureInfo.CurrentCulture));
            else if (HitMemory(e.X, e.Y, out MemorySplit split))
                tip = MemoryTip(split);
            // The hand cursor covers the whole read-history cell, which is the area a click acts
            // on, even where no sample tip shows.
            Cursor = onStrip ? Cursors.Hand : Cursors.Default;
            // Showing the tooltip only when its text changes stops it from being shown again at
            // every mouse move. It appears 14 px right of and 18 px below the cursor.
            if (tip != _tipText)
            {
                _tipText = tip;
                if (tip == null) _tip.Hide(this);
                else _tip.Show(tip, this, e.X + 14, e.Y + 18);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;

            if (HitStrip(e.X, e.Y, out RowView row, out _))
            {
                StripClicked?.Invoke(this, row);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing _tipText makes the next move over a cell show its tooltip again.
            _tipText = null;
            _tip.Hide(this);
        }

        /// <summary>A cell is its column, inset by PadX on each side.</summary>
        private static Rectangle CellRect(int left, int width, int y, int height)
        {
            // Example: a column at left 230 and 170 wide gives a cell at x 242 that is 146 px
            // wide.
            return new Rectangle(left + PadX, y, width - PadX * 2, height);
        }

        private static void DrawText(Graphics g, string text, Font font, Color color,
                                     Rectangle rect, bool right, bool vCenter)
        {
            // Text is always drawn on one line and cut with an ellipsis when too long; null is
            // drawn as empty.
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                        | (right ? TextFormatFlags.Right : TextFormatFlags.Left)
                        | (vCenter ? TextFormatFlags.VerticalCenter : TextFormatFlags.Top);
            TextRenderer.DrawText(g, text ?? "", font, rect, color, flags);
        }
    }
}
