/*
 * Wraps reads from a dynamic Lira results object so that a failing call returns a fallback instead
 * of throwing: an undefined family, one section, zero DCL, or an empty string. MatchesFamily uses
 * the bar and plate flags to filter elements by family. Load case numbers come back as a LONG
 * collection. ReadLongs reads that collection with zero-based indexes first and one-based indexes
 * second. The numbers are joined with spaces, and the raw collection is passed to ReleaseComObject
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        // Возвращает семейство элемента; при ошибке — kLiraFamily_Undefined.
        private static LiraElementFamilyEnum GetFamilySafe(dynamic response, int element)
        {
            // Any exception from the dynamic call or the conversion maps to Undefined, and
            // MatchesFamily never accepts Undefined, so that element is dropped.
            try
            {
                return (LiraElementFamilyEnum)System.Convert.ToInt32(
                    response.GetFamily(element),
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                return LiraElementFamilyEnum.kLiraFamily_Undefined;
            }
        }

        // Проверяет, нужно ли включать элемент в итоговую выборку.
        private static bool MatchesFamily(
            LiraElementFamilyEnum family,
            bool includeBars,
            bool includePlates)
        {
            // Only Bar and Plate can pass, and with both flags false no element matches.
            return (includeBars && family == LiraElementFamilyEnum.kLiraFamily_Bar)
                || (includePlates && family == LiraElementFamilyEnum.kLiraFamily_Plate);
        }

        // Количество сечений элемента; не меньше 1.
        private static int GetSectionCountSafe(dynamic response, int element)
        {
            try
            {
                int count = System.Convert.ToInt32(
                    response.GetSectionCount(element),
                    CultureInfo.InvariantCulture);

                // A zero or negative count becomes 1, for example 0 gives 1, so callers always
                // read at least one section.
                return count > 0 ? count : 1;
            }
            catch
            {
                return 1;
            }
        }

        // Возвращает Total Dcl. ML возвращает LONG, поэтому значение читаем безопасно из dynamic.
        private static int GetDclCountSafe(dynamic response, int element, int section, int limitState)
        {
            try
            {
                int count = System.Convert.ToInt32(
                    response.GetDCLCount(element, section, limitState),
                    CultureInfo.InvariantCulture);

                // Negative counts are clamped, for example -3 gives 0.
                return Math.Max(0, count);
            }
            catch
            {
                return 0;
            }
        }

        // Возвращает номера загружений, задействованных для DCL, через пробел.
        private static string GetLoadCasesSafe(
            dynamic response,
            int element,
            int section,
            int limitState,
            int combination)
        {
            // Declared outside the try so the finally block can reach it; it stays null if
            // GetLoadCases throws.
            object raw = null;

            try
            {
                raw = response.GetLoadCases(element, section, limitState, combination);
                // An empty collection gives an empty string; otherwise the numbers are separated
                // by single spaces.
                return string.Join(" ", ReadLongs(raw).Select(FormatInt));
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                ReleaseComObject(raw);
            }
        }

        // Безопасные обёртки для свойств COM-объекта Lira.
        private static string GetIntSafe(Func<object> getter)
        {
            try
            {
                // A value that cannot be converted to Int32 or is out of its range throws, which
                // is caught and turned into an empty string.
                return System.Convert.ToInt32(getter(), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetStringSafe(Func<object> getter)
        {
            try
            {
                // Both a null value and an exception from the getter give an empty string.
                return Convert.ToString(getter(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Читает массив LONG: сначала с индексами от 0, а если не удалось — от 1.
        private static List<int> ReadLongs(object valuesObject)
        {
            dynamic values = valuesObject;
            // An exception while reading Count is not caught here, so it reaches the caller, and
            // GetLoadCasesSafe catches it.
            int count = Convert.ToInt32(((dynamic)values).Count, CultureInfo.InvariantCulture);

            if (count == 0)
                return new List<int>();

            try
            {
                // For count 3 this first tries indexes 0 to 2; on any exception it retries with 1
                // to 3.
                return ReadLongs(values, 0, count - 1);
            }
            catch
            {
                return ReadLongs(values, 1, count);
            }
        }
    }
}
