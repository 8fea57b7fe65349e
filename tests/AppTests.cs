/*
 * xUnit tests for the WinForms main form and the static Settings store. The form tests cover demo
 * mode, opening a saved run as a preview, and how server entries are normalised. The settings
 * tests point XDG_CONFIG_HOME at a private temporary folder for each test and restore it
 * afterwards.
 */
using System;
using System.IO;
using PvsRamHealthCheck.App;
using PvsRamHealthCheck.App.Localization;
using PvsRamHealthCheck.App.Ui;
using PvsRamHealthCheck.Core.Measurement;
using PvsRamHealthCheck.Core.Model;
using PvsRamHealthCheck.Core.Report;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void DemoModeListsTheDemoServers()
        {
            // Demo mode lists only the host names, without store paths.
            using (var form = new MainForm(true))
                Assert.Equal(new[] { "pvs01.lab.local", "pvs02.lab.local", "pvs03.lab.local", "pvs04.lab.local" }, form.ServerSpecs);
        }

        [Fact]
        public void SavedRunOpensAsPreviewAndReports()
        {
            // The language is set before any text is built, so the report and the strings it is
            // compared with come from the same table.
            L.Init("en");
            var run = new MeasurementRun { Options = new MeasurementOptions() };
            run.Results.Add(DemoData.ChartResult());
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ResultJson.Serialize(run, "1.0"));
            try
            {
                using (var form = new MainForm(false))
                {
                    bool finished = false;
                    // The flag shows that opening a preview loads the saved results without
                    // raising RunFinished.
                    form.RunFinished += delegate { finished = true; };
                    Assert.True(form.LoadPreview(file));
                    Assert.False(finished);
                    Assert.Equal(new[] { "pvs01.lab.local=D:\\Store" }, form.ServerSpecs);
                }
            }
            finally { File.Delete(file); }

            string report = Texts.Report(run);
            Assert.StartsWith(L.Get("Report_Title"), report);
            Assert.Contains("pvs01.lab.local  [" + Texts.Verdict(run.Results[0].Verdict) + "]", report);
        }

        [Fact]
        public void ServerSpecsAreTrimmedAndARepeatedNameKeepsItsEntry()
        {
            using (var form = new MainForm(false))
            {
                // Traced: "pvs01= a ; b ;" becomes pvs01=a;b, with the paths trimmed and the empty
                // one dropped. "PVS01=c" repeats that name ignoring case and is dropped. " = d"
                // has a blank name and is dropped. pvs02 has no paths.
                form.AddServers(new[] { "pvs01= a ; b ;", "PVS01=c", " = d", "pvs02" });
                Assert.Equal(new[] { "pvs01=a;b", "pvs02" }, form.ServerSpecs);
            }
        }
    }

    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before);
            if (Directory.Exists(_home)) Directory.Delete(_home, true);
        }

        [Fact]
        public void SavedLanguageAndWindowAreReadBack()
        {
            Settings.Language = "de";
            Settings.WindowMinutes = 20;
            Settings.IntervalSeconds = 10;
            Settings.Save();
            // Clearing the values first proves that the asserted ones come back from the file.
            Settings.Language = "";
            Settings.WindowMinutes = Settings.IntervalSeconds = 0;

            Settings.Load();

            Assert.Equal("de", Settings.Language);
            Assert.Equal(20, Settings.WindowMinutes);
            Assert.Equal(10, Settings.IntervalSeconds);
        }

        [Fact]
        public void MissingFileGivesTheDefaults()
        {
            // Nothing was saved into the fresh folder, so Load must reset these to the defaults
            // rather than keep them.
            Settings.Language = "de";
            Settings.WindowMinutes = 20;

            Settings.Load();

            Assert.Equal("", Settings.Language);
            Assert.Equal(0, Settings.WindowMinutes);
            Assert.Equal(0, Settings.IntervalSeconds);
        }
    }
}
