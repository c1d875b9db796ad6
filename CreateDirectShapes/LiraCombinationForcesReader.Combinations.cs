/*
 * Reads element numbers and combination descriptions from dynamic COM response objects, and writes
 * the limit-state values into a COM collection. The combination reader tries zero-based indexing
 * first and, if that throws, retries one-based. COM objects are released in finally blocks once
 * they have been read or filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        private static List<int> ReadResponseElements(
            object response,
            ISet<int> selectedElementNumbers)
        {
            // Keeps only the selected element numbers, drops duplicates and sorts ascending:
            // numbers [7, 3, 7, 9] with selection {3, 7} give [3, 7].
            return ReadLongs((object)((dynamic)response).ElementNumbers)
                .Where(selectedElementNumbers.Contains)
                .Distinct()
                .OrderBy(number => number)
                .ToList();
        }

        private static List<CombinationInfo> ReadCombinationInfos(object valuesObject)
        {
            dynamic values = valuesObject;
            int count = Convert.ToInt32(values.Count, CultureInfo.InvariantCulture);

            try
            {
                // Reads indexes 0 to Count-1; if any access or conversion throws, the partial list
                // is dropped and the catch reads 1 to Count instead. A Count of 0 gives an empty
                // list.
                return ReadCombinationInfos(values, 0, count - 1);
            }
            catch
            {
                return ReadCombinationInfos(values, 1, count);
            }
            finally
            {
                ReleaseComObject(valuesObject);
            }
        }

        private static List<CombinationInfo> ReadCombinationInfos(
            dynamic values,
            int firstIndex,
            int lastIndex)
        {
            List<CombinationInfo> result = new List<CombinationInfo>();
            for (int index = firstIndex; index <= lastIndex; index++)
            {
                object value = values.Item[index];
                try
                {
                    dynamic item = value;
                    result.Add(new CombinationInfo(
                        Convert.ToInt32(item.Number, CultureInfo.InvariantCulture),
                        Convert.ToString(item.Name, CultureInfo.InvariantCulture),
                        Convert.ToInt32(
                            item.FormulaNumber,
                            CultureInfo.InvariantCulture)));
                }
                finally
                {
                    // The item is released after its fields are copied, even when a conversion
                    // fails.
                    ReleaseComObject(value);
                }
            }

            return result;
        }

        private static void FillLimitStates(object targetObject)
        {
            dynamic target = targetObject;
            try
            {
                // Count is set before the loop, so indexes 0 to Length-1 exist when they are
                // assigned.
                target.Count = LimitStates.Length;
                for (int index = 0; index < LimitStates.Length; index++)
                {
                    target.Item[index] = LimitStates[index].Value;
                }
            }
            finally
            {
                ReleaseComObject(targetObject);
            }
        }
    }
}
