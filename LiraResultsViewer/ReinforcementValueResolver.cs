/*
 * Reads reinforcement values through TemporaryReinforcementValueStore. It combines a primary and
 * an optional extra parameter into one value by taking the larger of the two, and a value missing
 * on either side counts as absent, not as zero.
 */
using System;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    internal sealed class ReinforcementValueResolver
    {
        private readonly TemporaryReinforcementValueStore _temporaryValues;

        public ReinforcementValueResolver(TemporaryReinforcementValueStore temporaryValues)
        {
            _temporaryValues = temporaryValues ?? throw new ArgumentNullException(nameof(temporaryValues));
        }

        public double? GetValue(Revit.Document document, Revit.Element element, string parameterName)
        {
            return _temporaryValues.GetValue(document, element, parameterName);
        }

        /// <summary>
        /// Example: primary 3.5 and extra 5.0 give 5.0; a missing primary with extra 5.0 gives 5.0;
        /// both missing gives null. A blank extra name skips the second lookup entirely.
        /// </summary>
        public double? GetMaximum(Revit.Document document, Revit.Element element, string primaryParameterName, string extraParameterName)
        {
            double? primary = GetValue(document, element, primaryParameterName);
            if (string.IsNullOrWhiteSpace(extraParameterName))
                return primary;

            double? extra = GetValue(document, element, extraParameterName);
            if (!primary.HasValue)
                return extra;
            if (!extra.HasValue)
                return primary;

            return Math.Max(primary.Value, extra.Value);
        }
    }
}
