/*
 * Parses command-line options, loads saved settings, then either saves a sample chart as a PNG and
 * exits, or runs the main window in a loop. Each pass sets up localization again and builds a new
 * main form, which receives files, servers and the measurement window. If the form closes with a
 * requested language, the loop starts over in that language with the form's server list, and
 * without autostart, screenshot or demo. In screenshot mode the window is saved once it is shown
 * or, with autostart, when its run finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PvsRamHealthCheck.App.Ui;
using PvsRamHealthCheck.App.Localization;

namespace PvsRamHealthCheck.App
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string lang = null;
            string screenshot = null;
            string minutes = null;
            string interval = null;
            string chartShot = null;
            bool demo = false;
            var serverSpecs = new List<string>();
            string open = null, preview = null;
            bool autostart = false;

            // Returns the argument after an option and moves the index past it, so the value is
            // not read again as an option; returns null when the option is the last argument.
            string Next(ref int index)
            {
                if (index + 1 >= args.Length) return null;
                return args[++index];
            }

            for (int i = 0; i < args.Length; i++)
            {
                // Options match regardless of case and unknown arguments are ignored; a repeated
                // option overwrites its value, except --server, which adds each value to the list.
                switch (args[i].ToLowerInvariant())
                {
                    case "--lang": lang = Next(ref i); break;
                    case "--screenshot": screenshot = Next(ref i); break;
                    case "--screenshot-chart": chartShot = Next(ref i); break;
                    case "--server": { string v = Next(ref i); if (v != null) serverSpecs.Add(v); break; }
                    case "--minutes": minutes = Next(ref i); break;
                    case "--interval": interval = Next(ref i); break;
                    case "--demo": demo = true; break;
                    case "--open": open = Next(ref i); break;
                    case "--preview": preview = Next(ref i); break;
                    case "--autostart": autostart = true; break;
                }
            }
            Settings.Load();
            // An explicit --lang wins over the saved language; an empty saved language leaves lang
            // null.
            if (lang == null && Settings.Language.Length > 0) lang = Settings.Language;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Chart screenshot mode never opens the main window and returns after one capture.
            if (chartShot != null)
            {
                L.Init(lang);
                using (var chart = new SampleChartForm(DemoData.ChartResult()))
                {
                    // Capturing in Shown means the window is already on screen when it is painted
                    // and copied.
                    chart.Shown += delegate { Capture(chart, chartShot); chart.Close(); };
                    Application.Run(chart);
                }
                return;
            }

            for (;;)
            {
                L.Init(lang);
                // With a pending preview file, start straight in it (still editable).
                var form = new MainForm(demo);
                if (open != null) form.LoadFile(open);
                if (preview != null) form.LoadPreview(preview);
                if (serverSpecs.Count > 0) form.AddServers(serverSpecs);
                // The remembered window is set first, and the command-line minutes and interval
                // are applied after it.
                form.SetRememberedWindow(Settings.WindowMinutes, Settings.IntervalSeconds);
                form.SetWindow(minutes, interval);
                if (screenshot != null)
                {
                    // With autostart the capture waits for the run to finish; otherwise it happens
                    // as soon as the form is shown.
                    if (autostart) form.RunFinished += delegate { Capture(form, screenshot); form.Close(); };
                    form.Shown += delegate
                    {
                        if (autostart) form.AutoStart(); else { Capture(form, screenshot); form.Close(); }
                    };
                }
                else if (autostart)
                {
                    form.Shown += delegate { form.AutoStart(); };
                }
                Application.Run(form);
                // Closing without a language request ends the program; otherwise the next pass
                // starts.
                if (form.RequestedLanguage == null) break;
                // Language switch: settings travel with the form, then it restarts from scratch
                // so that every label is rebuilt in the new language.
                lang = form.RequestedLanguage;
                serverSpecs = form.ServerSpecs;
                autostart = false;      // no fresh measurement after switching
                screenshot = null;      // demo screenshots only for the first pass
                demo = false;
            }
        }

        /// <summary>Saves what the form paints as a PNG file.</summary>
        static void Capture(Form form, string path)
        {
            form.Refresh();
            // Processes pending paint messages so the bitmap holds the refreshed window.
            Application.DoEvents();
            using (var bmp = new Bitmap(form.Width, form.Height))
            {
                // Under Mono, DrawToBitmap paints only the form itself and none of its child
                // controls, so the window is copied from the screen there instead.
                if (Type.GetType("Mono.Runtime") != null)
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(form.Location, Point.Empty, form.Size);
                else
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
