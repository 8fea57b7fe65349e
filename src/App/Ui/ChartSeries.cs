using System.Collections.Generic;
using System.Drawing;

namespace PvsRamHealthCheck.App.Ui
{
    /// <summary>One line series of a chart panel.</summary>
    public sealed class ChartSeries
    {
        public string Name;
        /// <summary>
        /// One value per sample, matching the x timestamps by index.
        /// </summary>
        public List<double> Values;
        public Color Color;
        public double? Mean;
    }
}
