/*
 * Finds which interval of an ascending threshold list a value falls in, after checking that the
 * list is non-empty and sorted.
 */
using System;
using System.Collections.Generic;

namespace LiraResultsViewer
{
    public static class ScaleIntervalResolver
    {
        /// <summary>
        /// Returns the index of the first threshold not less than the value, so bucket i covers
        /// (thresholds[i-1], thresholds[i]]. A value above all thresholds, or NaN, returns Count.
        /// </summary>
        public static int ResolveBucket(IReadOnlyList<double> orderedThresholds, double value)
        {
            if (orderedThresholds == null || orderedThresholds.Count == 0)
                throw new ArgumentException("At least one threshold is required.", nameof(orderedThresholds));

            for (int i = 1; i < orderedThresholds.Count; i++)
            {
                if (orderedThresholds[i] < orderedThresholds[i - 1])
                    throw new ArgumentException("Thresholds must be sorted in ascending order.", nameof(orderedThresholds));
            }

            for (int i = 0; i < orderedThresholds.Count; i++)
            {
                if (value <= orderedThresholds[i])
                    return i;
            }

            return orderedThresholds.Count;
        }
    }
}
