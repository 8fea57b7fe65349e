/*
 * Draws text with **bold** spans as lines that wrap word by word, and sets its own height to fit
 * that text. Parse turns the markup into a token list for each line. LayoutCore walks those tokens
 * for two purposes: with draw false it only measures and returns the total height, which FitHeight
 * applies; OnPaint runs it with draw true on the paint Graphics. Changes to markup, font and width
 * all go through FitHeight, so the height follows what would be painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>Label that understands **bold** spans and wraps to its own width.</summary>
    public sealed class MarkedLabel : Control
    {
        /// <summary>
        /// Bold version of Font, owned by this control. OnFontChanged replaces and disposes it, and
        /// Dispose disposes it; LayoutCore creates it if no font change has happened yet.
        /// </summary>
        private Font _bold;
        private string _markup = "";

        public MarkedLabel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Ink;
            Font = Theme.UiSmall;
        }

        public string Markup
        {
            get { return _markup; }
            // Null is stored as empty, so Parse and layout never see null.
            set { _markup = value ?? ""; FitHeight(); Invalidate(); }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // The old bold font is disposed before it is replaced, because this control owns it.
            if (_bold != null) _bold.Dispose();
            _bold = new Font(Font, FontStyle.Bold);
            FitHeight();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting Height inside FitHeight raises OnResize again; the second pass finds Height
            // already equal and stops.
            FitHeight();
        }

        /// <summary>The label grows with its wrapped text, so the panel placed
        /// below it moves with the text instead of overlapping it.</summary>
        private void FitHeight()
        {
            // Before the control has a width there is nothing to wrap against, so the height is
            // left alone.
            if (Width <= 0) return;
            int needed = LayoutText(null, false);
            if (needed > 0 && Height != needed) Height = needed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _bold != null) _bold.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// One word. Space records that a space came before it, so LayoutCore puts a gap before it.
        /// </summary>
        private struct Token
        {
            public string Text;
            public bool Bold;
            public bool Space;
        }

        private static List<List<Token>> Parse(string markup)
        {
            var lines = new List<List<Token>>();
            bool bold = false;
            foreach (string raw in (markup ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var tokens = new List<Token>();
                bool afterBreak = false;
                // Splitting on ** alternates normal and bold pieces. In "a**b** c" the pieces are
                // "a", "b" and " c": b is bold and has no Space flag, so it is drawn right against
                // a, while c follows a space.
                foreach (string piece in raw.Split(new[] { "**" }, StringSplitOptions.None))
                {
                    string[] words = piece.Split(' ');
                    for (int i = 0; i < words.Length; i++)
                    {
                        // Empty words come from leading, trailing or repeated spaces. They add no
                        // token but mark the next word as spaced, so a run of spaces becomes one
                        // gap, also across a ** boundary.
                        if (words[i].Length == 0) { afterBreak = true; continue; }
                        tokens.Add(new Token { Text = words[i], Bold = bold, Space = afterBreak || i > 0 });
                        afterBreak = false;
                    }
                    bold = !bold;
                }
                // Bold never carries over a line break, even when a ** is left unclosed.
                bold = false;
                lines.Add(tokens);
            }
            return lines;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            LayoutText(e.Graphics, draw: true);
        }

        private int LayoutText(Graphics graphics, bool draw)
        {
            // Measuring outside a paint creates its own Graphics, which is disposed below; a
            // Graphics passed in by the caller is left to the caller.
            Graphics g = graphics ?? CreateGraphics();
            try
            {
                return LayoutCore(g, draw);
            }
            finally
            {
                if (graphics == null) g.Dispose();
            }
        }

        private int LayoutCore(Graphics g, bool draw)
        {
            Font normal = Font;
            Font bold = _bold ?? (_bold = new Font(Font, FontStyle.Bold));
            // One line step serves every line and is measured in the normal font.
            int lineHeight = TextRenderer.MeasureText(g, "Hg", normal).Height;
            int y = 0;
            foreach (var line in Parse(_markup))
            {
                int x = 0;
                // An empty source line adds half a line of space instead of a full line.
                if (line.Count == 0) { y += lineHeight / 2; continue; }
                bool first = true;
                foreach (Token t in line)
                {
                    Font f = t.Bold ? bold : normal;
                    int measure = TextRenderer.MeasureText(g, t.Text, f, Size.Empty,
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                    // The first word of a source line never gets a gap; the gap is a space
                    // measured in the word's own font.
                    int gap = first || !t.Space ? 0
                        : TextRenderer.MeasureText(g, " ", f, Size.Empty,
                            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                    // A word wraps when it would pass the right edge, unless it is already at the
                    // start of a line, so a word wider than the control stays on its own line,
                    // unbroken. The gap is dropped at the start of the new line.
                    if (x > 0 && x + gap + measure > Width) { x = 0; y += lineHeight; gap = 0; }
                    if (draw)
                        TextRenderer.DrawText(g, t.Text, f, new Point(x + gap, y), ForeColor,
                            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                    x += gap + measure;
                    first = false;
                }
                y += lineHeight;
            }
            // Total height used by the text; FitHeight applies it as the control height.
            return y;
        }
    }
}
