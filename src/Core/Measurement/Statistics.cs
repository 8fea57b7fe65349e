namespace PvsRamHealthCheck.Core.Measurement;

using System;
using System.Collections.Generic;
using System.Linq;
using PvsRamHealthCheck.Core.Model;

/// <summary>
/// Descriptive statistics over a run's repeated measurements.
/// </summary>
public static class Statistics
{
    /// <summary>The median of the non-NaN values, or null when there are none.</summary>
    public static double? Median(IEnumerable<double> values)
    {
        double[] ordered = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        if (ordered.Length == 0) return null;
        int middle = ordered.Length / 2;
        // An even count averages the two middle values, so {1, 3, 5, 7} gives (3 + 5) / 2 = 4.
        return ordered.Length % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2.0;
    }

    /// <summary>The arithmetic mean of the non-NaN values, or null when there are none.</summary>
    public static double? Mean(IEnumerable<double> values)
    {
        double[] finite = values.Where(v => !double.IsNaN(v)).ToArray();
        return finite.Length == 0 ? null : finite.Average();
    }

    /// <summary>The mean, rounded to a whole number, or null when there are none.</summary>
    public static ulong? Mean(IEnumerable<ulong> values)
    {
        double? mean = Mean(values.Select(v => (double)v));
        // AwayFromZero rounds a midpoint such as 2.5 up to 3 instead of to the even 2.
        return mean is null ? null : (ulong?)Math.Round(mean.Value, MidpointRounding.AwayFromZero);
    }

    /// <summary>The median, rounded to a whole number, or null when there are none.</summary>
    public static ulong? Median(IEnumerable<ulong> values)
    {
        double? median = Median(values.Select(v => (double)v));
        return median is null ? null : (ulong?)Math.Round(median.Value, MidpointRounding.AwayFromZero);
    }

    /// <summary>The p-th percentile (0-1, nearest-rank) of the non-NaN values, or null when there are none.</summary>
    public static double? Percentile(IEnumerable<double> values, double p)
    {
        double[] ordered = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        if (ordered.Length == 0) return null;
        if (p <= 0) return ordered[0];
        if (p >= 1) return ordered[ordered.Length - 1];
        // Nearest rank: with p = 0.9 over 10 values, ceil(9) - 1 gives index 8, the ninth
        // smallest.
        int index = (int)Math.Ceiling(p * ordered.Length) - 1;
        // Clamping keeps the index inside the array whatever p * Length rounds to.
        if (index < 0) index = 0;
        if (index >= ordered.Length) index = ordered.Length - 1;
        return ordered[index];
    }

    /// <summary>
    /// Coefficient of variation (sample standard deviation divided by the mean) over the
    /// values, as a fraction; null with fewer than two values or a non-positive mean.
    /// </summary>
    public static double? CoefficientOfVariation(IEnumerable<double> values)
    {
        // NaN is not filtered here as it is in Median and Mean, so one NaN carries through to a
        // NaN result.
        double[] samples = values.ToArray();
        if (samples.Length < 2) return null;
        double mean = samples.Average();
        // A mean at or below zero returns null rather than dividing by zero or giving a negative
        // ratio.
        if (mean <= 0) return null;
        // This is sample variance, dividing by n - 1. For {2, 4} the mean is 3, the variance is 2
        // and the result is about 0.47.
        double variance = samples.Sum(v => (v - mean) * (v - mean)) / (samples.Length - 1);
        return Math.Sqrt(variance) / mean;
    }
}
