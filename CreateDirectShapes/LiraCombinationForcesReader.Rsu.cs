/*
 * Reads design combination (RSU) forces from a Lira model through COM into a table with fixed
 * metadata columns, one column per distinct force component name, and a final errors column.
 * ReadRsu builds the empty result first. It returns that result unfilled when nothing can be read.
 * Otherwise it sends one request for every selected element and walks the response by limit state,
 * element, section and combination, adding one row per combination. Every COM object is tracked by
 * a single scope that ends when reading ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCombinationForcesReader
    {
        public static LiraForcesExportData ReadRsu(
            string modelPath,
            ISet<int> selectedElementNumbers,
            bool includeBars,
            bool includePlates)
        {
            // With both families on, the bar and plate components are joined. With only one family
            // on, only its set is used. With neither, the plate set is picked, but CanRead stops
            // any reading.
            ForceComponent[] components = includeBars && includePlates
                ? BarComponents.Concat(PlateComponents).ToArray()
                : includeBars ? BarComponents : PlateComponents;
            // The result is built before the CanRead check, so callers get the same columns even
            // when no rows are read.
            LiraForcesExportData result = CreateResult(
                new[] { "Таблица сочетаний", "Предельное состояние", "Сочетание РСУ", "Расчетное сечение", "Определяющие загружения", "Критерий", "Столбец", "Внутренняя группа" },
                components);
            if (!CanRead(selectedElementNumbers, includeBars, includePlates))
                return result;

            using (ComScope scope = new ComScope())
            {
                dynamic results = scope.Track(LiraComApi.CreateResultsAccess());
                dynamic request = scope.Track<object>(results.CreateNewRequest(7));
                request.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
                request.DesignCombinationTable = DefaultCombinationTable;
                // The whole selection is passed as one list string, so a single request covers
                // every element.
                request.Elements.AddFromString(ToLiraNumberList(selectedElementNumbers));
                FillLimitStates(request.DesignCombinationLimitState);

                dynamic response = scope.Track<object>(results.DesignCombinationForces(request));
                List<int> responseElements = ReadResponseElements(response, selectedElementNumbers);

                // Limit state is the outer loop, so rows are grouped by limit state first and by
                // element second.
                foreach (LimitStateInfo limitState in LimitStates)
                {
                    foreach (int elementNumber in responseElements)
                    {
                        LiraElementFamilyEnum family = GetFamilySafe(response, elementNumber);
                        if (!MatchesFamily(family, includeBars, includePlates))
                            continue;

                        // Intersecting with the family's own set keeps only the components that
                        // apply to this element. For example, with bars and plates both on, a
                        // plate element gets only the plate components.
                        ForceComponent[] familyComponents = components
                            .Intersect(family == LiraElementFamilyEnum.kLiraFamily_Plate ? PlateComponents : BarComponents)
                            .ToArray();
                        int sectionCount = GetSectionCountSafe(response, elementNumber);
                        // Sections and combinations count from 1. A count of zero adds no rows for
                        // that element or section.
                        for (int section = 1; section <= sectionCount; section++)
                        {
                            int dclCount = GetDclCountSafe(response, elementNumber, section, limitState.Value);
                            for (int combination = 1; combination <= dclCount; combination++)
                                AddRsuRow(result, response, familyComponents, elementNumber, section, combination, limitState);
                        }
                    }
                }
            }

            return result;
        }

        private static LiraForcesExportData CreateResult(
            IEnumerable<string> metadataColumns,
            IEnumerable<ForceComponent> components)
        {
            // Components are turned into an array once so both column lists come from the same
            // sequence. Distinct keeps one column per name.
            ForceComponent[] columns = components.ToArray();
            return new LiraForcesExportData(
                metadataColumns
                    .Concat(columns.Select(component => component.Name).Distinct())
                    .Concat(new[] { "Ошибки усилий" }),
                columns.Select(component => component.Name).Distinct());
        }

        private static bool CanRead(
            ISet<int> selectedElementNumbers,
            bool includeBars,
            bool includePlates)
        {
            // Reading needs at least one family and a non-empty selection. A null selection
            // returns false, because the null check runs before Count.
            return (includeBars || includePlates)
                && selectedElementNumbers != null
                && selectedElementNumbers.Count > 0;
        }
    }
}
