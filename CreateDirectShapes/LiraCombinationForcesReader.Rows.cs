/*
 * Builds rows of internal-force values for export by reading a result object through dynamic calls
 * and adding one string dictionary per row to LiraForcesExportData. AddRows walks elements and
 * their design sections for an ordinary combination, and AddRsuRow builds a single row for one
 * element, section and RSU combination. Both fill their descriptive columns first and then call
 * FillForceValues, which appends one column per force component plus a joined error column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        /// <summary>
        /// Produces one row per design section of each element whose family passes the bar/plate
        /// filter; the same combination data is repeated on every row.
        /// </summary>
        private static void AddRows(LiraForcesExportData result, object response, IEnumerable<int> elements,
            ForceComponent[] components, bool includeBars, bool includePlates, bool isRsu,
            int combination, string combinationName, int formulaNumber,
            LimitStateInfo limitState)
        {
            dynamic lira = response;
            foreach (int element in elements)
            {
                LiraElementFamilyEnum family = GetFamilySafe(lira, element);
                if (!MatchesFamily(family, includeBars, includePlates))
                    continue;

                // Keeps only the requested components that belong to the element's family. Any
                // family other than plate uses the bar set, and Intersect keeps the order of
                // components and drops duplicates.
                ForceComponent[] familyComponents = components
                    .Intersect(family == LiraElementFamilyEnum.kLiraFamily_Plate ? PlateComponents : BarComponents)
                    .ToArray();
                int sectionCount = GetSectionCountSafe(lira, element);
                // Sections are numbered from 1, so a section count of 0 or less adds no rows for
                // that element.
                for (int section = 1; section <= sectionCount; section++)
                {
                    // A null combination name is written as an empty string rather than left out.
                    var values = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["Таблица сочетаний"] = FormatInt(DefaultCombinationTable),
                        ["Сочетание"] = FormatInt(combination),
                        ["Наименование"] = combinationName ?? string.Empty,
                        ["Номер формулы"] = FormatInt(formulaNumber),
                        ["Предельное состояние"] = limitState.Code,
                        ["Расчетное сечение"] = FormatInt(section)
                    };

                    FillForceValues(values, lira, familyComponents, element, section, combination,
                        limitState.Value, isRsu);
                    result.AddRow(element, values);
                }
            }
        }

        /// <summary>
        /// Unlike AddRows, this does not filter components by family, and it always reads forces in
        /// RSU mode.
        /// </summary>
        private static void AddRsuRow(LiraForcesExportData result, object response, ForceComponent[] components,
            int element, int section, int combination, LimitStateInfo limitState)
        {
            dynamic lira = response;
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Таблица сочетаний"] = FormatInt(DefaultCombinationTable),
                ["Предельное состояние"] = limitState.Code,
                ["Сочетание РСУ"] = FormatInt(combination),
                ["Расчетное сечение"] = FormatInt(section)
            };

            // These lookups go through the Safe helpers, so one failing call still yields a row.
            string loadCases = GetLoadCasesSafe(lira, element, section, limitState.Value, combination);
            values["Определяющие загружения"] = loadCases;
            values["Критерий"] = GetIntSafe(() => lira.GetCriterionNumber(element, section, limitState.Value, combination));
            values["Столбец"] = GetIntSafe(() => lira.GetColumnNumber(element, section, limitState.Value, combination));
            values["Внутренняя группа"] = GetStringSafe(() => lira.GetInternalGroup(element, section, limitState.Value, combination));

            FillForceValues(values, lira, components, element, section, combination, limitState.Value, true);
            result.AddRow(element, values);
        }

        private static void FillForceValues(IDictionary<string, string> values, object response,
            IEnumerable<ForceComponent> components, int element, int section, int combination,
            int limitState, bool isRsu)
        {
            dynamic lira = response;
            // Errors are collected for this row only; if none occur, the error column is an empty
            // string.
            var errors = new List<string>();
            foreach (var component in components)
                values[component.Name] = FormatForce(GetForceValue(lira, component, element, section,
                    combination, limitState, isRsu, errors));
            values["Ошибки усилий"] = string.Join("|", errors);
        }
    }
}
