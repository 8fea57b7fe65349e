using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>
    /// One line chart, drawn by hand without a control library. A light chart area with a
    /// thin border, a hairline grid and a legend with a colour swatch per series. Axes are
    /// labelled with values and times of day.
    ///
    /// Each chart has its own y axis.
    /// </summary>
    public sealed class ChartPanel : Control
    {
        private readonly string _title;
        private readonly string _unit;
        private readonly string _format;
        private readonly List<DateTimeOffset> _times;
        private readonly List<ChartSeries> _series;

        private const int PadL = 64;
        private const int PadR = 16;
        private const int PadT = 34;
        private const int PadB = 34;

        /// <summary>How many of the loaded samples are drawn, from the left. The timeline handle.</summary>
        public int ShownSamples
        {
            get { return _shown; }
            set
            {
                // The timeline may set the same count repeatedly. This skips a needless repaint.
                if (_shown == value) return;
                _shown = value;
                Invalidate();
            }
        }

        // Hover: the nearest sample, -1 for none.
        private int _hover = -1;
        /// <summary>
        /// The default draws every loaded sample until the timeline sets a count. OnPaint clamps it
        /// to the sample count, so any larger value means all.
        /// </summary>
        private int _shown = int.MaxValue;

        public ChartPanel(string title, string unit, List<DateTimeOffset> times, List<ChartSeries> series, string format)
        {
            _title = title;
            _unit = unit;
            _times = times;
            _series = series;
            _format = format;
            // The chart is painted entirely by hand. Double buffering with AllPaintingInWmPaint
            // keeps the frequent hover and timeline repaints from flickering. ResizeRedraw is
            // needed because every position is derived from the current size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
        }

        private Rectangle Plot
        {
            // The left pad holds the y labels, the top pad the title and legend, the bottom pad
            // the time labels. The floor of 10 keeps the plot a positive size when the control is
            // shrunk below its padding.
            get { return new Rectangle(PadL, PadT, Math.Max(10, Width - PadL - PadR), Math.Max(10, Height - PadT - PadB)); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Surface);
            using (var border = new Pen(Theme.Line))
            {
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }

            TextRenderer.DrawText(g, _title + " (" + _unit + ")", Theme.UiBold, new Point(12, 9), Theme.Ink, TextFormatFlags.NoPadding);

            var plot = Plot;
            int n = _times.Count;
            if (n == 0 || _series.Count == 0)
            {
                TextRenderer.DrawText(g, "-", Theme.Ui, plot, Theme.Ink3, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            // Own top of the axis with a little air above the highest value, then a round
            // tick step: the numbers a reader can see, not the numbers computable.
            double top = Math.Max(_series.Max(s => s.Values.Count > 0 ? s.Values.Max() : 0d), _series.Max(s => s.Mean ?? 0));
            // All-zero or empty series would give a zero top, and Y and NiceTick divide by it.
            // With 1 they lie along the bottom instead.
            if (top <= 0) top = 1;
            double step = NiceTick(top / 5.0);
            // Example: a highest value of 37 gives a raw step of 7.4, a tick step of 10 and an
            // axis top of 40, so the ticks run 0, 10, 20, 30, 40.
            double topTick = Math.Ceiling(top / step) * step;

            using (var grid = new Pen(Theme.LineSoft)) using (var axis = new Pen(Theme.Line))
            {
                // Adding the step repeatedly accumulates rounding error. The tolerance keeps the
                // final tick at topTick from being skipped.
                for (double v = 0; v <= topTick + 1e-9; v += step)
                {
                    int y = Y(v, topTick, plot);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string label = v.ToString(_format, System.Globalization.CultureInfo.CurrentCulture);
                    TextRenderer.DrawText(g, label, Theme.MonoSmall, new Rectangle(0, y - 8, PadL - 8, 16), Theme.Ink3, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                g.DrawLine(axis, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

                // Times along the bottom, never more than are readable.
                int every = Math.Max(1, (int)Math.Ceiling(n / (plot.Width / 100.0)));
                for (int i = 0; i < n; i += every)
                {
                    int x = X(i, n, plot);
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    TextRenderer.DrawText(g, _times[i].ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture), Theme.MonoSmall, new Rectangle(x - 40, plot.Bottom + 4, 80, 16), Theme.Ink3, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                }
            }

            // Only what has been lived so far. shown comes from the timeline: during a live
            // run it is the samples there were at the time, afterwards all of them. The y axis
            // keeps the full range: the level is still there when a spike scrolls off the
            // left edge.
            int shown = Math.Max(0, Math.Min(_shown, n));
            bool partial = shown < n;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var s in _series)
            {
                // A series shorter than the time list draws only the samples it has. Its x
                // positions still follow the full time list.
                int count = Math.Min(s.Values.Count, shown);
                if (count < 1) continue;
                var pts = new PointF[count];
                for (int i = 0; i < count; i++) pts[i] = new PointF(X(i, n, plot), Y(s.Values[i], topTick, plot));

                // A whisper of fill underneath, then the line. The fill says where the
                // level is without weighing the chart down.
                using (var fill = new SolidBrush(Color.FromArgb(28, s.Color)))
                {
                    // The fill polygon drops to the bottom edge under the first and last points so
                    // that it closes along the axis.
                    var poly = new List<PointF> { new PointF(pts[0].X, plot.Bottom) };
                    poly.AddRange(pts);
                    poly.Add(new PointF(pts[pts.Length - 1].X, plot.Bottom));
                    g.FillPolygon(fill, poly.ToArray());
                }
                // DrawLines needs at least two points. A single sample is shown only by its dot
                // and fill.
                using (var line = new Pen(s.Color, 2f)) if (pts.Length > 1) g.DrawLines(line, pts);
                using (var dot = new SolidBrush(s.Color))
                    foreach (var p in pts) g.FillEllipse(dot, p.X - 2.5f, p.Y - 2.5f, 5, 5);

                // The mean of the series, where it has one. Not while scrubbing back: over
                // the visible part it would be a different number than the one stated.
                if (s.Mean.HasValue && !partial)
                {
                    int y = Y(s.Mean.Value, topTick, plot);
                    using (var pen = new Pen(s.Color, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawLine(pen, plot.Left, y, plot.Right, y);
                }
            }
            g.SmoothingMode = SmoothingMode.Default;

            // Legend: a colour swatch and the name per series, right-aligned.
            int x2 = plot.Right;
            // The legend is laid out from the right edge leftwards. Walking the series in reverse
            // keeps their order reading left to right.
            foreach (var s in _series.AsEnumerable().Reverse())
            {
                string label = s.Name + (s.Mean.HasValue && !partial ? "  (" + Localization.L.Get("Chart_MeanShort", s.Mean.Value.ToString(_format, System.Globalization.CultureInfo.CurrentCulture)) + ")" : "");
                int w = TextRenderer.MeasureText(label, Theme.UiSmall).Width;
                // The 26 pixels cover the 14 px swatch, the 4 px gap before the text and 8 px
                // between entries.
                x2 -= w + 26;
                using (var sw = new SolidBrush(s.Color)) g.FillRectangle(sw, x2, 12, 14, 10);
                TextRenderer.DrawText(g, label, Theme.UiSmall, new Point(x2 + 18, 9), Theme.Ink2, TextFormatFlags.NoPadding);
            }

            // The values under the cursor in a shaded card. While scrubbing back only the
            // samples that had happened count.
            if (_hover >= 0 && _hover < shown)
            {
                int x = X(_hover, n, plot);
                using (var dot = new Pen(Theme.Ink3) { DashStyle = DashStyle.Dot })
                    g.DrawLine(dot, x, plot.Top, x, plot.Bottom);

                var lines = new List<string> { _times[_hover].ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture) + "  #" + (_hover + 1) };
                foreach (var s in _series)
                    if (_hover < s.Values.Count)
                        lines.Add(s.Name + ": " + s.Values[_hover].ToString(_format, System.Globalization.CultureInfo.CurrentCulture) + " " + _unit);

                int wBox = lines.Max(l => TextRenderer.MeasureText(l, Theme.UiSmall).Width) + 16;
                int hBox = lines.Count * 16 + 10;
                // This pulls the card left so it never extends past the right edge of the plot.
                int bx = Math.Min(x + 12, plot.Right - wBox);
                int by = plot.Top + 8;
                using (var bg = new SolidBrush(Color.FromArgb(240, Theme.InfoBg))) g.FillRectangle(bg, bx, by, wBox, hBox);
                using (var ol = new Pen(Theme.InfoLine)) g.DrawRectangle(ol, bx, by, wBox, hBox);
                for (int i = 0; i < lines.Count; i++)
                    TextRenderer.DrawText(g, lines[i], Theme.UiSmall, new Point(bx + 8, by + 5 + i * 16), Theme.InfoInk, TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var plot = Plot;
            int n = _times.Count;
            int h = -1;
            if (n > 0 && e.X >= plot.Left && e.X <= plot.Right)
                h = (int)Math.Round((double)(e.X - plot.Left) / Math.Max(1, plot.Width) * (n - 1));
            if (h != _hover) { _hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            Invalidate();
        }

        private static int X(int i, int n, Rectangle plot)
        {
            // Width - 1 puts the last sample on the plot's last pixel column. A lone sample sits
            // in the middle.
            return n > 1 ? plot.Left + (int)Math.Round((double)i * (plot.Width - 1) / (n - 1)) : plot.Left + plot.Width / 2;
        }

        private static int Y(double v, double top, Rectangle plot)
        {
            // Zero maps to the plot's bottom edge and top to the first row below its top edge.
            return plot.Bottom - (int)Math.Round(v / top * (plot.Height - 1));
        }

        /// <summary>A tick step of 1, 2, 5 or 10 times a power of ten, closest to the raw one.</summary>
        private static double NiceTick(double raw)
        {
            if (raw <= 0) return 1;
            // Example: a raw step of 0.34 gives a power of 0.1 and a mantissa of 3.4, which rounds
            // to 5, so the step is 0.5.
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double x = raw / pow;
            double nice = x < 1.5 ? 1 : x < 3 ? 2 : x < 7 ? 5 : 10;
            return nice * pow;
        }
    }
}
