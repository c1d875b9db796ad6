/*
 * Holds the fixed tables and small helpers that the combination forces reader uses: limit-state
 * codes with their numeric values, bar and plate force components paired with an API method name,
 * integer reading from a late-bound indexed collection, invariant-culture formatting, and COM
 * release. ComScope gathers COM objects as they are obtained and releases them all on dispose, so
 * one using block can cover a whole read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        /// <summary>
        /// Each code is paired with the integer value given here, from 1 to 4.
        /// </summary>
        private static readonly LimitStateInfo[] LimitStates =
        {
            new LimitStateInfo("C", 1),
            new LimitStateInfo("CL", 2),
            new LimitStateInfo("N", 3),
            new LimitStateInfo("NL", 4)
        };

        private static readonly ForceComponent[] BarComponents =
        {
            new ForceComponent("N", "GetBarN"),
            new ForceComponent("Mx", "GetBarMx"),
            new ForceComponent("My", "GetBarMy"),
            new ForceComponent("Mz", "GetBarMz"),
            new ForceComponent("Qy", "GetBarQy"),
            new ForceComponent("Qz", "GetBarQz")
        };

        private static readonly ForceComponent[] PlateComponents =
        {
            new ForceComponent("Nx", "GetPlateNx"),
            new ForceComponent("Ny", "GetPlateNy"),
            new ForceComponent("Txy", "GetPlateTxy"),
            new ForceComponent("Mx", "GetPlateMx"),
            new ForceComponent("My", "GetPlateMy"),
            new ForceComponent("Mxy", "GetPlateMxy"),
            new ForceComponent("Qx", "GetPlateQx"),
            new ForceComponent("Qy", "GetPlateQy")
        };

        /// <summary>
        /// Reads values.Item[firstIndex] through values.Item[lastIndex] inclusive through late
        /// binding; for example, 1 and 3 give three numbers, and lastIndex below firstIndex gives
        /// an empty list.
        /// </summary>
        private static List<int> ReadLongs(
            dynamic values,
            int firstIndex,
            int lastIndex)
        {
            var result = new List<int>();

            for (var i = firstIndex; i <= lastIndex; i++)
                result.Add(Convert.ToInt32(values.Item[i], CultureInfo.InvariantCulture));

            return result;
        }

        private static string ToLiraNumberList(IEnumerable<int> numbers)
        {
            // Sorts in ascending order before joining with single spaces, so {5, 2, 9} becomes "2
            // 5 9"; duplicates are kept and empty input yields an empty string.
            return string.Join(" ", numbers.OrderBy(number => number)
                .Select(FormatInt));
        }

        private static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatForce(double value)
        {
            // G17 keeps enough significant digits for a double to round-trip, and the invariant
            // culture keeps the decimal separator a dot whatever the system locale.
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        private static void ReleaseComObject(object value)
        {
            // Null and non-COM values are skipped; FinalReleaseComObject drops every reference
            // count the runtime wrapper holds, not just one.
            if (value != null
                && Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }

        private sealed class CombinationInfo
        {
            public CombinationInfo(int number, string name, int formulaNumber)
            {
                Number = number;
                Name = name;
                FormulaNumber = formulaNumber;
            }

            public int Number { get; }

            public string Name { get; }

            public int FormulaNumber { get; }
        }

        private sealed class LimitStateInfo
        {
            public LimitStateInfo(string code, int value)
            {
                Code = code;
                Value = value;
            }

            public string Code { get; }

            public int Value { get; }
        }

        private sealed class ForceComponent
        {
            public ForceComponent(string name, string apiMethod)
            {
                Name = name;
                ApiMethod = apiMethod;
            }

            public string Name { get; }

            public string ApiMethod { get; }
        }

        private sealed class ComScope : IDisposable
        {
            /// <summary>
            /// Nulls are never added, so the list holds only real objects in the order they were
            /// tracked.
            /// </summary>
            private readonly List<object> _objects = new List<object>();

            public T Track<T>(T value) where T : class
            {
                if (value != null)
                    _objects.Add(value);
                return value;
            }

            public void Dispose()
            {
                // Walks backwards so the most recently tracked object is released first.
                for (var i = _objects.Count - 1; i >= 0; i--)
                    ReleaseComObject(_objects[i]);
            }
        }
    }
}
