/*
 * Shows one server's samples as a dialog with two charts: read throughput per measured store in
 * MB/s, and available memory in GB, plus standby normal-priority memory when that breakdown
 * exists. When a memory split is available, a bar above the charts draws it with a legend.
 * ShowProgress replays the samples by limiting how many both charts draw, dims the bar to an
 * outline until all samples are shown, and switches the header text. Space raises PauseRequested
 * for whoever drives the replay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>Live-Detail mit einer kleinen Zeitreihen-Sicht (nur Anzeige).</summary>
    public sealed class SampleChartForm : Form
    {
        private readonly ServerResult _r;
        private readonly List<StoreResult> _stores;
        private readonly ChartPanel _reads;
        private readonly ChartPanel _memory;
        private readonly Label _head;
        private readonly MemoryBarPanel _memBar;

        /// <summary>Leertaste im Chart: Live-Anzeige pausieren/fortsetzen.</summary>
        public event EventHandler PauseRequested;

        /// <summary>
        /// Store series take colors by index, cycling: the seventh store reuses the first color.
        /// </summary>
        private static readonly Color[] Palette = new[]
        {
            ColorTranslator.FromHtml("#EE7623"),
            ColorTranslator.FromHtml("#2F6FB3"),
            ColorTranslator.FromHtml("#2E9E5B"),
            ColorTranslator.FromHtml("#8E44AD"),
            ColorTranslator.FromHtml("#C0392B"),
            ColorTranslator.FromHtml("#16A085"),
        };

        public SampleChartForm(ServerResult r)
        {
            _r = r;
            // Only measured stores get a read series, and palette indices follow this filtered
            // list.
            _stores = r.Stores.Where(s => s.State == StoreMeasureState.Measured).ToList();

            Text = L.Get("Chart_Title", r.ComputerName);
            BackColor = Theme.Frame;
            Font = Theme.Ui;
            Icon = AppIcon.Get();
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1000, 680);
            MinimumSize = new Size(700, 480);

            _head = new Label
            {
                Dock = DockStyle.Top, Height = 44, Padding = new Padding(16, 0, 16, 0),
                TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Ui, ForeColor = Theme.Ink2,
                BackColor = Theme.Panel, Text = HeadText(),
            };

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8),
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 62f));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 38f));

            // Every series is index-aligned with r.Samples and shares these timestamps as its x
            // axis.
            var xs = r.Samples.Select(s => s.Timestamp).ToList();

            var readSeries = new List<ChartSeries>();
            for (int i = 0; i < _stores.Count; i++)
            {
                var st = _stores[i];
                // Bytes per second are divided by 1048576, so 3145728 B/s plots as 3.0. A sample
                // without an entry for this store path plots as 0.
                var vals = r.Samples.Select(s =>
                    s.Stores.TryGetValue(st.Spec.Path, out var v) ? v.ReadBytesPerSec / 1048576.0 : 0.0).ToList();
                readSeries.Add(new ChartSeries
                {
                    Name = st.Spec.Path, Values = vals, Color = Palette[i % Palette.Length],
                    Mean = st.MeanReadBytesPerSec / 1048576.0,
                });
            }
            _reads = new ChartPanel(L.Get("Chart_Reads"), "MB/s", xs, readSeries, "0.0") { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };

            var memSeries = new List<ChartSeries>
            {
                new ChartSeries
                {
                    // Bytes are divided by 1073741824 to give GB. Mean stays null when the result
                    // has no mean available.
                    Name = L.Get("Col_Available"),
                    Values = r.Samples.Select(s => s.AvailableBytes / 1073741824.0).ToList(),
                    Color = ColorTranslator.FromHtml("#2F6FB3"),
                    Mean = r.MeanAvailableBytes.HasValue ? r.MeanAvailableBytes.Value / 1073741824.0 : (double?)null,
                },
            };
            // The standby series has no Mean, so no average line is drawn for it.
            if (r.StandbyBreakdownAvailable)
                memSeries.Add(new ChartSeries
                {
                    Name = L.Get("Chart_StandbyNormal"),
                    Values = r.Samples.Select(s => s.StandbyCacheNormalPriorityBytes / 1073741824.0).ToList(),
                    Color = ColorTranslator.FromHtml("#2E9E5B"),
                });
            _memory = new ChartPanel(L.Get("Chart_Memory"), "GB", xs, memSeries, "0.0") { Dock = DockStyle.Fill };

            table.Controls.Add(_reads, 0, 0);
            table.Controls.Add(_memory, 0, 1);

            var ok = new Button { Text = L.Get("Dlg_Ok"), Size = new Size(100, 30), DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
            Theme.Style(ok, true);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(16, 8, 16, 8) };
            ok.Dock = DockStyle.Right;
            ok.Click += (s, e) => Close();
            footer.Controls.Add(ok);

            AcceptButton = ok;
            // The one button answers both Enter and Escape.
            CancelButton = ok;
            // WinForms docks controls in reverse order of adding. So the header, added last, ends
            // up topmost, with the memory bar under it and the footer at the bottom. The fill
            // table, added first, takes the space left over.
            Controls.Add(table);
            Controls.Add(footer);
            _memBar = BuildMemoryBar(r);
            if (_memBar != null) Controls.Add(_memBar);
            Controls.Add(_head);
        }

        private string HeadText()
        {
            var xs = _r.Samples;
            // With no samples each field shows "-", which avoids indexing an empty list and
            // calling Average on an empty sequence, which throws.
            return L.Get("Chart_Head", xs.Count,
                xs.Count > 0 ? xs[0].Timestamp.ToString("t", System.Globalization.CultureInfo.CurrentCulture) : "-",
                xs.Count > 0 ? xs[xs.Count - 1].Timestamp.ToString("t", System.Globalization.CultureInfo.CurrentCulture) : "-",
                xs.Count > 0 ? xs.Average(x => x.IntervalSeconds).ToString("0", System.Globalization.CultureInfo.CurrentCulture) : "-");
        }

        /// <summary>Live-Wiedergabe: es werden zunaechst nur Samples 1..shown gezeichnet.
        /// Kopfzeile nur bei Aenderung neu setzen (flackerfrei).</summary>
        public void ShowProgress(int shown)
        {
            int total = _r.Samples.Count;
            // Out-of-range values are clamped. For example, 120 with 100 samples becomes 100, so
            // playing is false and the full header returns.
            shown = Math.Max(0, Math.Min(shown, total));
            bool playing = shown < total;

            // Both charts always show the same number of samples.
            _reads.ShownSamples = _memory.ShownSamples = shown;
            if (_memBar != null) _memBar.Pending = playing;

            string head = playing
                ? L.Get("Chart_HeadPlayback", shown, total,
                    shown > 0 ? _r.Samples[shown - 1].Timestamp.ToString("T", System.Globalization.CultureInfo.CurrentCulture) : "-")
                : HeadText();
            if (_head.Text != head) _head.Text = head;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Space is only consumed when a handler is attached. Otherwise it goes on to normal
            // key processing, for example pressing the focused button.
            if (keyData == Keys.Space && PauseRequested != null)
            {
                PauseRequested(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Speicheraufteilung als Balkenbild: OS / Cache (Resident + Standby) /
        /// Frei. Entfaellt, wenn keine Aufteilung vorliegt.</summary>
        private static MemoryBarPanel BuildMemoryBar(ServerResult r)
        {
            // Without a split no bar is built, and the constructor skips adding it.
            var split = r.MemorySplitOf();
            return split == null ? null : new MemoryBarPanel(split.Value) { Dock = DockStyle.Top, Height = 128, BackColor = Theme.Surface };
        }
    }

    /// <summary>
    /// Draws a memory split as a single bar with a colored legend and a closing note under it, or
    /// only the bar outline while Pending is set.
    /// </summary>
    public sealed class MemoryBarPanel : Control
    {
        private readonly MemorySplit _s;
        private bool _pending;

        public MemoryBarPanel(MemorySplit s)
        {
            _s = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Live: noch nicht alle Samples gezeigt - der Balken wird dann nur als Rahmen gezeichnet.</summary>
        public bool Pending
        {
            get { return _pending; }
            // Repaints only on an actual change, so repeated ShowProgress calls cause no extra
            // painting.
            set { if (_pending != value) { _pending = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Surface);
            // Leaves a 16 px margin on each side.
            int w = Width - 32;

            TextRenderer.DrawText(g, L.Get("Chart_MemoryBar", Texts.GbFine(_s.Total)).ToUpperInvariant(), Theme.UiLabel,
                new Point(16, 10), Theme.Ink3, TextFormatFlags.NoPadding);

            var bar = new Rectangle(16, 28, w, 22);
            if (_pending)
            {
                // One pixel is subtracted because DrawRectangle covers one pixel beyond the given
                // width and height.
                using (var pen = new Pen(Theme.Line)) g.DrawRectangle(pen, bar.X, bar.Y, bar.Width - 1, bar.Height - 1);
                return;
            }
            ResultTable.DrawMemoryBar(g, _s, bar);

            var items = new[]
            {
                (Theme.MemOs, L.Get("Mem_Os"), _s.OsAndProcesses),
                (Theme.MemCacheResident, L.Get("Mem_CacheResident"), _s.CacheResident),
                (Theme.MemCacheStandby, L.Get("Mem_CacheStandby"), _s.CacheStandby),
                (Theme.MemFree, L.Get("Mem_Free"), _s.Free),
            };
            // Legend entries run left to right on one line with no wrapping. Each takes a 16 px
            // swatch step plus its measured text width and a 20 px gap.
            int x = 16;
            int by = bar.Bottom + 10;
            foreach (var (color, name, value) in items)
            {
                using (var brush = new SolidBrush(color)) g.FillRectangle(brush, x, by + 2, 11, 11);
                using (var pen = new Pen(Theme.Line)) g.DrawRectangle(pen, x, by + 2, 11, 11);
                x += 16;
                string t = Texts.GbFine(value) + "  " + name;
                int tw = TextRenderer.MeasureText(g, t, Theme.UiSmall).Width;
                TextRenderer.DrawText(g, t, Theme.UiSmall, new Point(x, by), Theme.Ink2, TextFormatFlags.NoPadding);
                x += tw + 20;
            }
            // The note below the legend wraps within the bar width, inside a 34 px high box.
            TextRenderer.DrawText(g, L.Get("Chart_MemoryCheck"), Theme.UiSmall,
                new Rectangle(16, by + 24, w, 34), Theme.Ink3, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

}
