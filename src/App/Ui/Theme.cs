/*
 * Supplies the fixed palette, fonts and button and text box styling used by the dialogs, plus
 * mappings from assessment verdicts to status colors. Every value is a static readonly field set
 * once when the class is first touched. Each font checks the installed families at that moment, so
 * a missing font falls back without error. VerdictColor gives the full status color and VerdictDim
 * its pale tint, while RamColor uses VerdictColor only for a RAM shortfall. The Style overloads
 * change the passed control in place.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using PvsRamHealthCheck.Core.Assessment;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.App.Ui {
    /// <summary>
    /// Shared colors, fonts and control styling.
    /// White frame, light panes, orange reserved for the primary button,
    /// status colors for verdicts, Segoe UI / Cascadia Mono.
    /// Fonts are checked against installed families at startup.
    /// </summary>
    public static class Theme {
        // ---- surfaces ----
        public static readonly Color Frame    = Color.White;    // whole dialog is white
        /// <summary>
        /// Chrome and HeaderBg share the same gray, just as Frame, Surface, Input and ListBg share
        /// white; changing one field leaves the others as they are.
        /// </summary>
        public static readonly Color Chrome   = ColorTranslator.FromHtml("#F3F4F6");
        public static readonly Color Panel    = ColorTranslator.FromHtml("#F7F8FA");
        public static readonly Color Surface  = Color.White;    // cards / result pane
        public static readonly Color Surface2 = ColorTranslator.FromHtml("#EEF0F3");
        public static readonly Color HeaderBg = ColorTranslator.FromHtml("#F3F4F6");
        public static readonly Color NotesBg  = ColorTranslator.FromHtml("#FAFBFC");
        public static readonly Color Input    = Color.White;
        public static readonly Color ListBg   = Color.White;
        /// <summary>
        /// Pale orange for selected list rows, a light tint of the Brand accent.
        /// </summary>
        public static readonly Color ListSel  = ColorTranslator.FromHtml("#FDEBDD");

        public static readonly Color Line     = ColorTranslator.FromHtml("#D9DDE3");
        public static readonly Color LineSoft = ColorTranslator.FromHtml("#E8EBEF");

        // ---- text ----
        public static readonly Color Ink      = ColorTranslator.FromHtml("#1F2328");
        public static readonly Color Ink2     = ColorTranslator.FromHtml("#4B5563");
        public static readonly Color Ink3     = ColorTranslator.FromHtml("#7A8494");

        // ---- brand / accent ----
        public static readonly Color Brand    = ColorTranslator.FromHtml("#EE7623");
        /// <summary>
        /// Darker orange used by Style for the primary button's border and for its hover fill.
        /// </summary>
        public static readonly Color BrandDark = ColorTranslator.FromHtml("#D5641A");
        public static readonly Color BrandInk = Color.White;

        /// <summary>
        /// Yellow set for info boxes: background, border and text color.
        /// </summary>
        public static readonly Color InfoBg   = ColorTranslator.FromHtml("#FFF8E1");
        public static readonly Color InfoLine = ColorTranslator.FromHtml("#F0E0A8");
        public static readonly Color InfoInk  = ColorTranslator.FromHtml("#6B5200");

        // ---- status ----
        public static readonly Color Ok   = ColorTranslator.FromHtml("#2E9E5B");
        public static readonly Color Warn = ColorTranslator.FromHtml("#C4860F");
        public static readonly Color Bad  = ColorTranslator.FromHtml("#D0382B");

        // ---- bar materials ----
        public static readonly Color MemOs            = ColorTranslator.FromHtml("#8A94A3");
        public static readonly Color MemCacheResident = ColorTranslator.FromHtml("#2F6FB3"); // stronger blue = resident
        public static readonly Color MemCacheStandby  = ColorTranslator.FromHtml("#9EC5E8"); // lighter blue = standby
        public static readonly Color MemFree          = ColorTranslator.FromHtml("#F2F4F7");

        // Dimmed status tints.
        public static readonly Color OkDim  = ColorTranslator.FromHtml("#A9DBBD");
        public static readonly Color WarnDim = ColorTranslator.FromHtml("#F0D28A");
        public static readonly Color BadDim = ColorTranslator.FromHtml("#F1B3AD");
        /// <summary>
        /// Maps a verdict to its full status color; Unassessed, Incomplete and any other value fall
        /// back to the muted Ink3 text gray.
        /// </summary>
        public static Color VerdictColor(Verdict v) {
            switch (v) {
                case Verdict.Green:  return Ok;
                case Verdict.Yellow: return Warn;
                case Verdict.Red:    return Bad;
                default:             return Ink3;
            }
        }

        /// <summary>
        /// Only TooLittle takes its color from the separate severity, so a shortfall shows green,
        /// amber or red depending on that severity. Fits and TooMuch always show Ok green, and
        /// NoStatement or Quiet show Ink3. Example: TooLittle with Yellow gives Warn, while TooMuch
        /// with Red still gives Ok.
        /// </summary>
        public static Color RamColor(RamVerdict r, Verdict severity) {
            switch (r) {
                case RamVerdict.TooLittle: return VerdictColor(severity);
                case RamVerdict.Fits:
                case RamVerdict.TooMuch:
                    return Ok;
                default:
                    return Ink3;
            }
        }

        /// <summary>
        /// Same mapping as VerdictColor but to the pale tints; unrated verdicts get the LineSoft
        /// border gray rather than a text gray.
        /// </summary>
        public static Color VerdictDim(Verdict v) {
            switch (v) {
                case Verdict.Green:  return OkDim;
                case Verdict.Yellow: return WarnDim;
                case Verdict.Red:    return BadDim;
                default:             return LineSoft;
            }
        }

        // ---- type (verified-installed substitution at startup) ----
        public static readonly Font Ui       = Pick(9.5f, FontStyle.Regular, "Segoe UI");
        public static readonly Font UiSmall  = Pick(8.25f, FontStyle.Regular, "Segoe UI");
        public static readonly Font UiBold   = Pick(9.5f, FontStyle.Bold, "Segoe UI");
        /// <summary>
        /// Small bold face, used below body size for labels.
        /// </summary>
        public static readonly Font UiLabel  = Pick(7.5f, FontStyle.Bold, "Segoe UI");
        public static readonly Font UiTitle  = Pick(11f, FontStyle.Bold, "Segoe UI");
        public static readonly Font UiHeader = Pick(15f, FontStyle.Bold, "Segoe UI");
        /// <summary>
        /// Each name is tried in order, so Consolas is used only when Cascadia Mono is absent, and
        /// Courier New only when both are missing.
        /// </summary>
        public static readonly Font Mono     = Pick(9.5f, FontStyle.Regular, "Cascadia Mono", "Consolas", "Courier New");
        public static readonly Font MonoSmall = Pick(8.25f, FontStyle.Regular, "Cascadia Mono", "Consolas", "Courier New");

        // Picks the first installed family from the preference list, falling back to the
        // generic sans-serif family when none is installed.
        private static Font Pick(float size, FontStyle style, params string[] families) {
            // The collection is disposed after the scan; the returned Font is built separately by
            // name, so it outlives the collection.
            using (var col = new InstalledFontCollection()) {
                foreach (string want in families) {
                    // Names are compared exactly and case-sensitively, so a preference entry must
                    // match the installed family name letter for letter.
                    foreach (FontFamily f in col.Families) {
                        if (f.Name == want) return new Font(want, size, style, GraphicsUnit.Point);
                    }
                }
            }
            // Reached only when no listed family matched; the requested size and style are kept.
            return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
        }

        // ---- control styling ----
        public static void Style(Button b, bool primary = false) {
            // Primary buttons get a flat orange fill with white bold text and a darker border, and
            // that darker color also becomes the hover fill.
            if (primary) {
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = BrandDark;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = BrandDark;
                b.BackColor = Brand;
                b.ForeColor = BrandInk;
                b.Font = UiBold;
                // UseVisualStyleBackColor would override the fill with the OS theme colour.
                b.UseVisualStyleBackColor = false;
            } else {
                // Other buttons keep the native system look and only take the regular UI font.
                b.FlatStyle = FlatStyle.System;
                b.Font = Ui;
                b.UseVisualStyleBackColor = true;
            }
            // Both kinds of button show the hand cursor.
            b.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Text boxes get a white fill, dark ink, a single-line border and the monospace font.
        /// </summary>
        public static void Style(TextBox t) {
            t.BackColor = Input;
            t.ForeColor = Ink;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = Mono;
        }
    }
}
