/*
 * Draws a notes list as a custom-painted control, with a single-line monospace label column on the
 * left and word-wrapped note text beside it, and sizes its own height to fit. SetNotes copies the
 * notes, fixes the label column width from the widest label, then recomputes the height. A width
 * change changes the wrapping, so OnSizeChanged recomputes the height too. RecalcHeight and
 * OnPaint must advance by the same amounts (title row, measured text, line gap), or the last note
 * is clipped or the control leaves empty space.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Localization;

namespace PvsRamHealthCheck.App.Ui
{
    public sealed class NotesPanel : Control
    {
        private const int PadX = 18;
        private const int PadTop = 14;
        private const int PadBottom = 14;
        private const int LineGap = 7;

        private List<NoteView> _notes = new List<NoteView>();
        private int _labelWidth = 64;

        public NotesPanel()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.NotesBg;
        }

        public void SetNotes(IEnumerable<NoteView> notes)
        {
            _notes = new List<NoteView>(notes);
            UpdateLabelWidth();
            RecalcHeight();
            Invalidate();
        }

        // Widest label, capped.
        private void UpdateLabelWidth()
        {
            int w = 64;
            foreach (var n in _notes)
                if (!string.IsNullOrEmpty(n.Label))
                    w = Math.Max(w, TextRenderer.MeasureText(n.Label, Theme.MonoSmall).Width + 8);
            // The column is at least 64 px and at most 170 px; for example, a label measuring 100
            // px gives 108, and a longer one is cut with an ellipsis when painted.
            _labelWidth = Math.Min(w, 170);
        }

        private int LabelWidth { get { return _labelWidth; } }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            RecalcHeight();
        }

        /// <summary>
        /// For example, Width 400 with a 64 px label column gives 400 - 36 - 64 - 9 = 291; very
        /// narrow controls still wrap at 50 px.
        /// </summary>
        private int TextWidth { get { return Math.Max(50, Width - PadX * 2 - LabelWidth - 9); } }

        private void RecalcHeight()
        {
            // The 25 px is the title row, matching y += 25 in OnPaint.
            int h = PadTop + 25;
            if (_notes.Count == 0) h += PadX;
            foreach (var n in _notes)
                h += MeasureNote(n) + LineGap;
            h += PadBottom;
            // Setting Height raises OnSizeChanged, which calls this again. Because h depends only
            // on the width and the notes, the second pass finds an equal height and stops.
            if (Height != h) Height = h;
        }

        private int MeasureNote(NoteView n)
        {
            // A Graphics object is created here because this runs outside painting. Font, bounds
            // and flags match OnPaint so that measured and painted heights agree.
            using (var g = CreateGraphics())
                return TextRenderer.MeasureText(g, n.Text, n.Emphasis ? Theme.UiBold : Theme.Ui,
                    new Size(TextWidth, 1000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.NotesBg);

            using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, 0, 0, Width, 0);

            int y = PadTop;
            TextRenderer.DrawText(g, L.Get("Notes_Title").ToUpperInvariant(), Theme.UiLabel,
                new Point(PadX, y), Theme.Ink3, TextFormatFlags.NoPadding);
            y += 25;

            if (_notes.Count == 0)
            {
                TextRenderer.DrawText(g, L.Get("Notes_None"), Theme.Ui,
                    new Point(PadX, y), Theme.Ink3, TextFormatFlags.NoPadding);
                return;
            }

            foreach (var n in _notes)
            {
                // Mono label column
                TextRenderer.DrawText(g, n.Label, Theme.MonoSmall,
                    new Rectangle(PadX, y + 1, LabelWidth, 16), Theme.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                // The 9 px gap between label and text matches the 9 subtracted in TextWidth.
                var tr = new Rectangle(PadX + LabelWidth + 9, y, TextWidth, 1000);
                Font font = n.Emphasis ? Theme.UiBold : Theme.Ui;
                int textH = TextRenderer.MeasureText(g, n.Text, font, new Size(TextWidth, 1000),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

                TextRenderer.DrawText(g, n.Text, font, tr, n.Emphasis ? Theme.Ink : Theme.Ink2,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

                // Each note takes its wrapped text height; the label row is single-line and is not
                // counted.
                y += textH + LineGap;
            }
        }
    }
}
