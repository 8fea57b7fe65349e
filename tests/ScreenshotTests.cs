/*
 * Runs the built executable under xvfb-run with mono, passing the screenshot flags and a temporary
 * PNG path, then checks that the saved image is not one flat colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace PvsRamHealthCheck.Tests
{
    // Starts the program with its own screenshot flags, on a virtual screen that holds the whole window.
    public class ScreenshotTests
    {
        [Theory]
        [InlineData("--demo --screenshot")]
        [InlineData("--screenshot-chart")]
        public void ScreenshotShowsTheWindow(string flags)
        {
            string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PvsRamHealthCheck.exe");
            // The -a option picks a free display number, and the 1600x1000 screen at 24-bit depth
            // holds the whole window; only a finish within 60 seconds is asserted, not the exit
            // code.
            using (var p = Process.Start(new ProcessStartInfo("xvfb-run",
                "-a -s \"-screen 0 1600x1000x24\" mono \"" + exe + "\" " + flags + " \"" + png + "\"") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(60000));
            try
            {
                using (var bmp = new Bitmap(png))
                {
                    var first = bmp.GetPixel(0, 0);
                    bool varied = false;
                    // Samples every 7th pixel in both directions and stops at the first one that
                    // differs from the top-left pixel.
                    for (int x = 0; x < bmp.Width && !varied; x += 7)
                        for (int y = 0; y < bmp.Height && !varied; y += 7)
                            varied = bmp.GetPixel(x, y) != first;
                    // The finally block deletes the PNG even when this assert fails.
                    Assert.True(varied);
                }
            }
            finally { File.Delete(png); }
        }
    }
}
