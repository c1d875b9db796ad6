/*
 * Reads load-combination forces for the selected elements from a Lira model through its COM
 * results API and gathers them into an export table. ReadRsn chooses bar and/or plate force
 * components and builds an empty result with fixed header columns. It returns that result
 * unchanged when CanRead rejects the input. Otherwise it sends one request for combination table
 * 1, the selected elements and the limit states, then adds rows for every pair of combination and
 * limit state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CreateDirectShapes
{
    /// <summary>
    /// Читает усилия из файлов комплекса Лира САПР.
    /// </summary>
    internal static partial class LiraCombinationForcesReader
    {
        private const int DefaultCombinationTable = 1;

        public static LiraForcesExportData ReadRsn(
            string modelPath,
            ISet<int> selectedElementNumbers,
            bool includeBars,
            bool includePlates)
        {
            // If includeBars is false, plate components are used whatever includePlates says; with
            // both flags set, bar components come first.
            ForceComponent[] components = includeBars && includePlates
                ? BarComponents.Concat(PlateComponents).ToArray()
                : includeBars ? BarComponents : PlateComponents;
            LiraForcesExportData result = CreateResult(
                new[] { "Таблица сочетаний", "Сочетание", "Наименование", "Номер формулы", "Предельное состояние", "Расчетное сечение" },
                components);

            if (!CanRead(selectedElementNumbers, includeBars, includePlates))
            {
                return result;
            }

            // Objects passed to scope.Track are tied to this scope, which ends with the using
            // block even when an exception is thrown.
            using (var scope = new ComScope())
            {
                dynamic resultsAccess = scope.Track<object>(LiraComApi.CreateResultsAccess());
                dynamic request = scope.Track<object>((object)resultsAccess.CreateNewRequest(5));
                request.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
                request.LoadCombinationTable = DefaultCombinationTable;
                request.Elements.AddFromString(ToLiraNumberList(selectedElementNumbers));
                FillLimitStates((object)request.LoadCombinationLimitState);

                dynamic response = scope.Track<object>((object)resultsAccess.LoadCombinationForces(request));
                List<int> loadedElements = ReadResponseElements(response, selectedElementNumbers);
                List<CombinationInfo> combinations = ReadCombinationInfos((object)response.LoadCombinations);
                // LoadCaseCount holds the number of combinations returned, not the number of rows.
                result.LoadCaseCount = combinations.Count;

                foreach (CombinationInfo combination in combinations)
                {
                    // AddRows is called once per limit state for each combination, so 3
                    // combinations and 2 limit states give 6 calls.
                    foreach (LimitStateInfo limitState in LimitStates)
                    {
                        AddRows(result, response, loadedElements, components, includeBars, includePlates,
                            false, combination.Number, combination.Name, combination.FormulaNumber, limitState);
                    }
                }
            }

            return result;
        }
    }
}
