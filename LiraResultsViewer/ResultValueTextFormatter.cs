using System;
using System.Globalization;

namespace LiraResultsViewer
{
    /// <summary>
    /// Runtime text note result formatter.
    ///
    /// For both results present, TextNote displays the larger selected effective value.
    /// If the secondary mode is disabled or its parameter cannot be read, TextNote displays
    /// the primary result; if the primary value is unavailable, it displays the secondary result.
    /// </summary>
    public static class ResultValueTextFormatter
    {
        /// <summary>
        /// Returns false with empty text when neither value is usable; otherwise writes the chosen
        /// value with two decimals in the given culture, or in the current culture when null.
        /// </summary>
        public static bool TryFormat(
            string primaryParameterName,
            double? primaryValue,
            string extraParameterName,
            double? extraValue,
            CultureInfo culture,
            out string text)
        {
            text = string.Empty;
            culture = culture ?? CultureInfo.CurrentCulture;

            var hasPrimary = IsFinite(primaryValue);
            // A finite extra value still counts as missing when its parameter name is blank, so
            // the primary value is shown alone.
            var hasExtra = IsFinite(extraValue) &&
                           !string.IsNullOrWhiteSpace(extraParameterName);

            if (!hasPrimary && !hasExtra)
                return false;

            // Math.Max compares signed values, not magnitudes: primary -12.5 and extra 3.0 give
            // "3.00", and -12.5 and -3.0 give "-3.00".
            var formattedValue = hasPrimary && hasExtra
                ? Math.Max(primaryValue.GetValueOrDefault(), extraValue.GetValueOrDefault())
                : hasPrimary
                    ? primaryValue.GetValueOrDefault()
                    : extraValue.GetValueOrDefault();

            text = FormatNumber(formattedValue, culture);
            return true;
        }

        private static string FormatNumber(double value, CultureInfo culture)
        {
            return value.ToString("0.00", culture);
        }

        private static bool IsFinite(double? value)
        {
            return value.HasValue &&
                   !double.IsNaN(value.Value) &&
                   !double.IsInfinity(value.Value);
        }
    }
}
