/*
 * Holds the lookup tables and small helpers used when reading force results: column headers shared
 * by every result row, bar and plate component tables that pair a numeric code and a name with an
 * API method name, and a shape descriptor. The helpers turn COM collection items into ints, format
 * numbers with the invariant culture and build comma-separated number lists. COM objects met along
 * the way can be tracked in a ComScope, and disposing it fully releases them in reverse order of
 * tracking.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        private static readonly string[] CommonColumns =
        {
            "Загружение",
            "Форма",
            "Тип формы",
            "Индекс формы",
            "История",
            "Расчетное сечение"
        };

        /// <summary>
        /// Listing order differs from code order here: Mz (code 5) comes before Qy (6), and Qz
        /// carries code 4 but is listed after Qy.
        /// </summary>
        private static readonly ForceComponent[] BarComponents =
        {
            new ForceComponent(1, "N", "GetBarN"),
            new ForceComponent(2, "Mx", "GetBarMx"),
            new ForceComponent(3, "My", "GetBarMy"),
            new ForceComponent(5, "Mz", "GetBarMz"),
            new ForceComponent(6, "Qy", "GetBarQy"),
            new ForceComponent(4, "Qz", "GetBarQz"),
            new ForceComponent(7, "Ry", "GetBarRy"),
            new ForceComponent(8, "Rz", "GetBarRz"),
            new ForceComponent(9, "Bw", "GetBarBw"),
            new ForceComponent(10, "Tw", "GetBarTw")
        };

        private static readonly ForceComponent[] PlateComponents =
        {
            new ForceComponent(11, "Nx", "GetPlateNx"),
            new ForceComponent(12, "Ny", "GetPlateNy"),
            new ForceComponent(13, "Nz", "GetPlateNz"),
            new ForceComponent(14, "Txy", "GetPlateTxy"),
            new ForceComponent(15, "Txz", "GetPlateTxz"),
            new ForceComponent(16, "Mx", "GetPlateMx"),
            new ForceComponent(17, "My", "GetPlateMy"),
            new ForceComponent(18, "Mxy", "GetPlateMxy"),
            new ForceComponent(19, "Qx", "GetPlateQx"),
            new ForceComponent(20, "Qy", "GetPlateQy"),
            new ForceComponent(21, "Rz", "GetPlateRz")
        };

        /// <summary>
        /// Pairs a component's numeric code and display name with the name of the API method that
        /// reads it, stored as a string.
        /// </summary>
        private sealed class ForceComponent
        {
            public ForceComponent(int code, string name, string apiMethod)
            {
                Code = code;
                Name = name;
                ApiMethod = apiMethod;
            }

            public int Code { get; }
            public string Name { get; }
            public string ApiMethod { get; }
        }

        private sealed class ShapeInfo
        {
            public ShapeInfo(string label, string kind, int apiIndex)
            {
                Label = label;
                Kind = kind;
                ApiIndex = apiIndex;
            }

            public string Label { get; }
            public string Kind { get; }
            public int ApiIndex { get; }
        }

        /// <summary>
        /// Reads Count first, then tries zero-based Item access; if any read throws, the partial
        /// result is dropped and the read is retried one-based. For Count 3 it tries Item[0..2],
        /// and if Item[0] throws it reads Item[1..3]. An exception in the one-based pass
        /// propagates.
        /// </summary>
        private static List<int> ReadLongs(object valuesObject)
        {
            dynamic values = valuesObject;
            var result = new List<int>();
            int count = ReadInt(values.Count);
            if (count == 0)
            {
                return result;
            }

            try
            {
                for (int index = 0; index < count; index++)
                {
                    result.Add(ReadInt(values.Item[index]));
                }
            }
            catch
            {
                result.Clear();
                for (int index = 1; index <= count; index++)
                {
                    result.Add(ReadInt(values.Item[index]));
                }
            }

            return result;
        }

        private static int ReadInt(object value)
        {
            // The invariant culture keeps string values parsed the same way on every machine;
            // values outside the Int32 range throw OverflowException.
            return Convert.ToInt32(value, global::System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatInt(int value)
        {
            return value.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatForce(double value)
        {
            // G17 gives enough digits for the text to parse back to the same double.
            return value.ToString("G17", global::System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ToLiraNumberList(IEnumerable<int> numbers)
        {
            // Produces items with no spaces, for example 3, 7 and 12 become "3,7,12".
            return string.Join(",", numbers.Select(FormatInt));
        }

        private static void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                // FinalReleaseComObject sets the wrapper's reference count to zero, so the object
                // must not be used through any other reference afterwards.
                Marshal.FinalReleaseComObject(value);
            }
        }

        private sealed class ComScope : IDisposable
        {
            private readonly List<object> _objects = new List<object>();

            public T Track<T>(T value) where T : class
            {
                if (value != null)
                {
                    _objects.Add(value);
                }

                return value;
            }

            public void Dispose()
            {
                // Walks backwards so that objects tracked later, such as children taken from a
                // parent, are released before the objects tracked earlier.
                for (int index = _objects.Count - 1; index >= 0; index--)
                {
                    ReleaseComObject(_objects[index]);
                }
            }
        }
    }
}
