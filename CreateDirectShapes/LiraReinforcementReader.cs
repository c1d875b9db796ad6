/*
 * Reads reinforcement results for a set of element numbers through LIRA's COM results API and
 * fills a LiraReinforcementReadResult. Read removes duplicates from the numbers and sorts them,
 * then ReadRequest builds one request, fetches the selected reinforcement and walks the element
 * numbers in the response. It hands each element to the bar or plate reader according to the
 * family the response reports. Each single-value getter is wrapped so that a nonzero error code or
 * an exception becomes a warning or an error entry rather than stopping the read. Every COM object
 * obtained along the way is tracked by a ComScope and released in reverse order once the request
 * is done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static class LiraReinforcementReader
    {
        /// <summary>
        /// These defaults are sent with the request and passed to every getter. With
        /// DefaultSuperElement at -1 and DefaultStage at 0, the guarded assignments in ReadRequest
        /// leave SuperElement and AssemblageStages unset.
        /// </summary>
        private static readonly int DefaultDesignOption = 1;
        private static readonly int DefaultStage = 0;
        private static readonly int DefaultSymmetric = 0;
        private static readonly int DefaultSuperElement = -1;
        private static readonly LiraReinforcementDataEnum TotalReinforcement = LiraReinforcementDataEnum.kLiraReinforcementData_Total;
        private static readonly LiraReinforcementDataEnum StrengthReinforcement = LiraReinforcementDataEnum.kLiraReinforcementData_Strength;
        /// <summary>
        /// The order of this array matters in two places: the request's ReinforcementData list is
        /// built from it, and in the bar output Total comes before Strength within each section.
        /// </summary>
        private static readonly LiraReinforcementDataEnum[] ReinforcementDataKinds = new[]
        {
            TotalReinforcement,
            StrengthReinforcement
        };

        /// <summary>
        /// Returns an empty result without any COM call when the list is null or empty. Otherwise
        /// duplicates are removed and the numbers sorted, so [5, 3, 5] becomes [3, 5].
        /// </summary>
        public static LiraReinforcementReadResult Read(
            string modelPath,
            IReadOnlyList<int> elementNumbers,
            bool includeBars,
            bool includePlates)
        {
            var result = LiraReinforcementReadResult.Empty();
            if (elementNumbers == null || elementNumbers.Count == 0) return result;

            var uniqueElements = elementNumbers.Distinct().OrderBy(number => number).ToList();
            // The same numbers go in twice: the sorted list feeds the request string, and the hash
            // set gives fast membership checks when the response is filtered.
            ReadRequest(modelPath, uniqueElements, new HashSet<int>(uniqueElements), includeBars, includePlates, result);
            return result;
        }

        /// <summary>
        /// Fills the result in place. Exceptions thrown by the request-building COM calls are not
        /// caught here and propagate out of Read, but the using block still releases every object
        /// tracked so far.
        /// </summary>
        private static void ReadRequest(
            string modelPath,
            IReadOnlyList<int> requestElements,
            HashSet<int> requestedElements,
            bool includeBars,
            bool includePlates,
            LiraReinforcementReadResult result)
        {
            using (var scope = new ComScope())
            {
                // Each COM object is passed through scope.Track as soon as it is obtained, so it
                // is released when the scope is disposed.
                dynamic resultsAccess = scope.Track(LiraComApi.CreateResultsAccess());
                dynamic response = scope.Track((object)resultsAccess.CreateNewRequest(9));
                // LIRA is given the model's file name without folder or extension, so "Tower.lir"
                // becomes "Tower".
                response.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
                response.DesignOption = DefaultDesignOption;

                if (DefaultSuperElement >= 0) response.SuperElement = DefaultSuperElement;
                // Elements are sent as a space-separated list, so [3, 5] becomes "3 5".
                if (requestElements != null && requestElements.Count > 0) ((dynamic)scope.Track((object)response.Elements)).AddFromString(ToLiraNumberList(requestElements));
                ((dynamic)scope.Track((object)response.ReinforcementData)).AddFromString(ToLiraNumberList(ReinforcementDataKinds.Select(data => (int)data)));
                // These fixed component lists are added only for the families the caller asked
                // for.
                if (includeBars) ((dynamic)scope.Track((object)response.ReinforcementInBars)).AddFromString("1 2 3 4 5 6 7 8 9 10 11 12 13");
                if (includePlates) ((dynamic)scope.Track((object)response.ReinforcementInPlates)).AddFromString("1 2 3 4 5 6 7 8 9 10 11");
                if (DefaultStage > 0) ((dynamic)scope.Track((object)response.AssemblageStages)).AddFromString(DefaultStage.ToString(CultureInfo.InvariantCulture));

                // values is the response object that every reader below queries by element number.
                dynamic values = scope.Track((object)resultsAccess.SelectedReinforcement(response));
                // The response's element list is read with whichever index base works (see
                // ReadLongs).
                List<int> responseElements = ReadLongs(scope.Track((object)values.ElementNumbers));

                foreach (var elementNumber in responseElements)
                {
                    // The response may return elements that were not requested; those are skipped.
                    if (!requestedElements.Contains(elementNumber)) continue;

                    // If the family cannot be read it comes back as Undefined, and then neither
                    // the bar branch nor the plate branch runs.
                    LiraElementFamilyEnum family = GetFamilySafe(values, elementNumber);
                    if (includeBars && family == LiraElementFamilyEnum.kLiraFamily_Bar)
                    {
                        string strengthBarValue = ReadBarReinforcement(values, elementNumber, family, result);
                        if (!string.IsNullOrWhiteSpace(strengthBarValue)) result.BarValues[elementNumber] = strengthBarValue;
                    }

                    if (includePlates && family == LiraElementFamilyEnum.kLiraFamily_Plate)
                    {
                        PlateReinforcementValues plateValues = ReadPlateReinforcement(values, elementNumber, result);
                        // Plate values are stored only if at least one named parameter was set.
                        // Storage values for the same element are recorded separately inside
                        // ReadPlateReinforcement.
                        if (plateValues.Values.Count > 0) result.PlateValues[elementNumber] = plateValues;
                    }
                }

                // Only elements that are absent from the response get a warning. An element that
                // is returned but has another family or yields no values produces none.
                var returnedElements = new HashSet<int>(responseElements);
                foreach (var number in requestedElements)
                {
                    if (!returnedElements.Contains(number))
                        result.AddWarning("Element " + number.ToString() + ": LIRA response does not contain this element.");
                }
            }
        }

        /// <summary>
        /// Builds one text entry per section and per data kind and joins the entries with " | ". An
        /// element with 2 sections therefore yields 4 entries: section 1 Total, section 1 Strength,
        /// section 2 Total, section 2 Strength. Numeric values also go into storage under keys such
        /// as "Section.1.Total.AS1".
        /// </summary>
        private static string ReadBarReinforcement(
            dynamic response,
            int elementNumber,
            LiraElementFamilyEnum family,
            LiraReinforcementReadResult result)
        {
            int sectionCount = GetSectionCountSafe(response, elementNumber);
            List<string> sectionValues = new List<string>();
            LiraReinforcementStorageValues storageValues = new LiraReinforcementStorageValues("Bar");
            for (int section = 1; section <= sectionCount; section++)
            {
                foreach (LiraReinforcementDataEnum reinforcementData in ReinforcementDataKinds)
                {
                    var errors = new List<string>();
                    string storagePrefix = "Section." + section.ToString(CultureInfo.InvariantCulture) + "." +
                        GetReinforcementDataName(reinforcementData) + ".";
                    // The list initializer calls GetValue in the order written, so errors are
                    // collected in field order before the check below. The two crack getters take
                    // no data kind, so the same crack values are read once per kind and stored
                    // under both the Total and Strength prefixes.
                    var parts = new List<string>
                    {
                        "Element=" + elementNumber.ToString(CultureInfo.InvariantCulture),
                        "Section=" + section.ToString(CultureInfo.InvariantCulture),
                        "ReinforcementData=" + reinforcementData.ToString(),
                        "Symmetric=" + DefaultSymmetric.ToString(CultureInfo.InvariantCulture),
                        "Stage=" + DefaultStage.ToString(CultureInfo.InvariantCulture),
                        "Family=" + family.ToString(),
                        "AS1=" + GetValue("AS1", (out int error) => response.GetBarAS1(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AS1"),
                        "AS2=" + GetValue("AS2", (out int error) => response.GetBarAS2(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AS2"),
                        "AS3=" + GetValue("AS3", (out int error) => response.GetBarAS3(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AS3"),
                        "AS4=" + GetValue("AS4", (out int error) => response.GetBarAS4(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AS4"),
                        "ASW1=" + GetValue("ASW1", (out int error) => response.GetBarASW1(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "ASW1"),
                        "ASW2=" + GetValue("ASW2", (out int error) => response.GetBarASW2(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "ASW2"),
                        "AU1=" + GetValue("AU1", (out int error) => response.GetBarAU1(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AU1"),
                        "AU2=" + GetValue("AU2", (out int error) => response.GetBarAU2(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AU2"),
                        "AU3=" + GetValue("AU3", (out int error) => response.GetBarAU3(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AU3"),
                        "AU4=" + GetValue("AU4", (out int error) => response.GetBarAU4(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "AU4"),
                        "PERC=" + GetValue("PERC", (out int error) => response.GetBarPERC(elementNumber, section, (int)reinforcementData, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "PERC"),
                        "CrackSHORT=" + GetValue("CrackSHORT", (out int error) => response.GetBarCrackSHORT(elementNumber, section, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "CrackSHORT"),
                        "CrackLONG=" + GetValue("CrackLONG", (out int error) => response.GetBarCrackLONG(elementNumber, section, DefaultSymmetric, DefaultStage, out error), errors, storageValues, storagePrefix + "CrackLONG")
                    };

                    // Per-value failures are appended in the form
                    // "Errors=AS1=3|AU2=InvalidCastException", where each entry is either the
                    // returned error code or the exception's type name.
                    if (errors.Count > 0)
                        parts.Add("Errors=" + string.Join("|", errors));

                    sectionValues.Add(string.Join("; ", parts));
                }
            }

            // Storage values are recorded only when at least one getter succeeded. They replace
            // any earlier entry for this element.
            if (storageValues.Values.Count > 0) result.StorageValues[elementNumber] = storageValues;
            return string.Join(" | ", sectionValues);
        }

        /// <summary>
        /// Reads twelve named plate parameters, taking index 0 to 11 of
        /// LiraResultParameterNames.PlateReinforcementValues in turn: AS1, AS2, AS3, AS4, ASW1 and
        /// ASW2, each with Total and then Strength. Storage keys take the form "Total.AS1" and
        /// "Strength.AS1".
        /// </summary>
        private static PlateReinforcementValues ReadPlateReinforcement(
            dynamic response,
            int elementNumber,
            LiraReinforcementReadResult result)
        {
            var values = new PlateReinforcementValues();
            var storageValues = new LiraReinforcementStorageValues("Plate");
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[0], "AS1", TotalReinforcement, (out int error) => response.GetPlateAS1(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[1], "AS1", StrengthReinforcement, (out int error) => response.GetPlateAS1(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[2], "AS2", TotalReinforcement, (out int error) => response.GetPlateAS2(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[3], "AS2", StrengthReinforcement, (out int error) => response.GetPlateAS2(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[4], "AS3", TotalReinforcement, (out int error) => response.GetPlateAS3(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[5], "AS3", StrengthReinforcement, (out int error) => response.GetPlateAS3(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[6], "AS4", TotalReinforcement, (out int error) => response.GetPlateAS4(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[7], "AS4", StrengthReinforcement, (out int error) => response.GetPlateAS4(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[8], "ASW1", TotalReinforcement, (out int error) => response.GetPlateASW1(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[9], "ASW1", StrengthReinforcement, (out int error) => response.GetPlateASW1(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[10], "ASW2", TotalReinforcement, (out int error) => response.GetPlateASW2(elementNumber, (int)TotalReinforcement, DefaultStage, out error));
            ReadPlateValue(values, storageValues, result, elementNumber, LiraResultParameterNames.PlateReinforcementValues[11], "ASW2", StrengthReinforcement, (out int error) => response.GetPlateASW2(elementNumber, (int)StrengthReinforcement, DefaultStage, out error));

            // The percentage and crack getters take no data kind, so each pass of this loop
            // queries the same values and files them under both "Total." and "Strength." keys.
            // Their null parameter name keeps them out of the named plate values.
            foreach (LiraReinforcementDataEnum reinforcementData in ReinforcementDataKinds)
            {
                ReadPlateValue(values, storageValues, result, elementNumber, null, "PERCX", reinforcementData, (out int error) => response.GetPlatePercX(elementNumber, DefaultStage, out error));
                ReadPlateValue(values, storageValues, result, elementNumber, null, "PERCY", reinforcementData, (out int error) => response.GetPlatePercY(elementNumber, DefaultStage, out error));
                ReadPlateValue(values, storageValues, result, elementNumber, null, "PERCXY", reinforcementData, (out int error) => response.GetPlatePercXY(elementNumber, DefaultStage, out error));
                ReadPlateValue(values, storageValues, result, elementNumber, null, "CrackSHORT", reinforcementData, (out int error) => response.GetPlateCrackSHORT(elementNumber, DefaultStage, out error));
                ReadPlateValue(values, storageValues, result, elementNumber, null, "CrackLONG", reinforcementData, (out int error) => response.GetPlateCrackLONG(elementNumber, DefaultStage, out error));
            }

            if (storageValues.Values.Count > 0) result.StorageValues[elementNumber] = storageValues;
            return values;
        }

        /// <summary>
        /// Lets each dynamic COM call, with its out error code, be passed as a lambda to the shared
        /// error-handling helpers.
        /// </summary>
        private delegate float ValueGetter(out int error);

        /// <summary>
        /// Reads one plate value. Error code 200 is skipped without a warning, while any other
        /// nonzero code or an exception adds a warning naming the element, component and data kind.
        /// A successful value is written to the named parameters only when parameterName is not
        /// blank, and it always goes to storage.
        /// </summary>
        private static void ReadPlateValue(
            PlateReinforcementValues values,
            LiraReinforcementStorageValues storageValues,
            LiraReinforcementReadResult result,
            int elementNumber,
            string parameterName,
            string componentName,
            LiraReinforcementDataEnum reinforcementData,
            ValueGetter getter)
        {
            try
            {
                float value = getter(out int error);
                if (error == 200) return;
                if (error != 0)
                {
                    result.AddWarning("Element " + elementNumber.ToString() + ": " + componentName + " " + reinforcementData.ToString() + " returned error " + error.ToString(CultureInfo.InvariantCulture) + ".");
                    return;
                }

                if (!string.IsNullOrWhiteSpace(parameterName)) values.Set(parameterName, value);
                storageValues.Set(GetReinforcementDataName(reinforcementData) + "." + componentName, value);
            }
            catch (Exception exception)
            {
                result.AddWarning("Element " + elementNumber.ToString() + ": " + componentName + " " + reinforcementData.ToString() + " failed: " + exception.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Returns the formatted value to put into the bar text. On error code 200, on another
        /// nonzero code or on an exception it returns an empty string, so the text reads "AS1="
        /// with nothing after it, and only the last two cases add an entry to errors.
        /// </summary>
        private static string GetValue(
            string name,
            ValueGetter getter,
            List<string> errors,
            LiraReinforcementStorageValues storageValues,
            string storageKey)
        {
            try
            {
                float value = getter(out int error);
                if (error == 200) return string.Empty;
                if (error != 0)
                {
                    errors.Add(name + "=" + error.ToString(CultureInfo.InvariantCulture));
                    return string.Empty;
                }

                storageValues.Set(storageKey, value);
                // "G9" with the invariant culture gives enough digits to round-trip a float and
                // always uses a dot as the decimal separator.
                return value.ToString("G9", CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                errors.Add(name + "=" + exception.GetType().Name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Any kind other than Strength maps to "Total".
        /// </summary>
        private static string GetReinforcementDataName(LiraReinforcementDataEnum reinforcementData)
        {
            return reinforcementData == LiraReinforcementDataEnum.kLiraReinforcementData_Strength ? "Strength" : "Total";
        }

        private static LiraElementFamilyEnum GetFamilySafe(dynamic response, int elementNumber)
        {
            try
            {
                // The COM result is converted to an int before the enum cast, so whatever numeric
                // type the call returns is accepted.
                return (LiraElementFamilyEnum)Convert.ToInt32(response.GetFamily(elementNumber), CultureInfo.InvariantCulture);
            }
            catch
            {
                return LiraElementFamilyEnum.kLiraFamily_Undefined;
            }
        }

        /// <summary>
        /// Always returns at least 1, so an element whose count is zero, negative or unreadable is
        /// still read for section 1.
        /// </summary>
        private static int GetSectionCountSafe(dynamic response, int elementNumber)
        {
            try
            {
                int count = Convert.ToInt32(response.GetSectionCount(elementNumber), CultureInfo.InvariantCulture);
                return count > 0 ? count : 1;
            }
            catch
            {
                return 1;
            }
        }

        private static List<int> ReadLongs(dynamic values)
        {
            // First tries zero-based indexing (0 to Count-1). If any access or conversion throws,
            // it retries from 1 to Count. The retry builds a new list, so nothing from the failed
            // pass is kept.
            try { return ReadLongs(values, 0, values.Count - 1); }
            catch
            {
                return ReadLongs(values, 1, values.Count);
            }
        }

        private static List<int> ReadLongs(dynamic values, int first, int last)
        {
            var result = new List<int>();
            // Convert.ToInt32 throws for a value outside the int range, and in the zero-based pass
            // that too triggers the one-based retry.
            for (int i = first; i <= last; i++) result.Add(Convert.ToInt32(values.Item[i], CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// Produces the space-separated form that AddFromString is given, with invariant digits:
        /// [1, 12] becomes "1 12".
        /// </summary>
        private static string ToLiraNumberList(IEnumerable<int> numbers)
        {
            return string.Join(" ", numbers.Select(number => number.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Collects the COM objects obtained during one request. On disposal it releases them from
        /// last tracked to first, so objects obtained from a parent are released before that
        /// parent. Nulls are never added, and non-COM objects are ignored at disposal.
        /// </summary>
        private sealed class ComScope : IDisposable
        {
            private readonly List<object> _objects = new List<object>();

            /// <summary>
            /// Returns its argument so a call can be wrapped inline at the point where the object
            /// is obtained.
            /// </summary>
            public T Track<T>(T value) where T : class
            {
                if (value != null) _objects.Add(value);
                return value;
            }

            public void Dispose()
            {
                for (int i = _objects.Count - 1; i >= 0; i--)
                {
                    object item = _objects[i];
                    // FinalReleaseComObject drops the runtime wrapper's whole reference count, so
                    // no tracked object may be used after Dispose.
                    if (Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
                }
            }
        }
    }
}
