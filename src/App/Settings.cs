using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PvsRamHealthCheck.App
{
    /// <summary>
    /// The user's remembered choices, kept as "name=value" lines in one plain file in the user's
    /// application-data folder. A missing or unreadable file leaves the defaults.
    /// </summary>
    public static class Settings
    {
        /// <summary>Empty when no language was chosen.</summary>
        public static string Language { get; set; } = "";
        /// <summary>0 when no window was remembered.</summary>
        public static int WindowMinutes { get; set; }
        public static int IntervalSeconds { get; set; }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PvsRamHealthCheck", "settings.txt");

        public static void Load()
        {
            Language = "";
            WindowMinutes = IntervalSeconds = 0;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return; }

            string v;
            int n;
            if (values.TryGetValue("Language", out v)) Language = v;
            if (values.TryGetValue("WindowMinutes", out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) WindowMinutes = n;
            if (values.TryGetValue("IntervalSeconds", out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) IntervalSeconds = n;
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[]
                {
                    "Language=" + Language,
                    "WindowMinutes=" + WindowMinutes.ToString(CultureInfo.InvariantCulture),
                    "IntervalSeconds=" + IntervalSeconds.ToString(CultureInfo.InvariantCulture),
                });
            }
            // Not being able to remember a choice must not stop the program.
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
