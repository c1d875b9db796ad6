using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using static CreateDirectShapes.LiraExtensibleStorageService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DirectShapeResultText
{
    /// <summary>
    /// Читает результаты ЛИРА-САПР, которые CreateDirectShapes (LiraExtensibleStorageService) сохранил в DirectShape.
    /// </summary>
    internal static class LiraResultStorageReader
    {
        // Схемы и поля — из LiraExtensibleStorageService (CreateDirectShapes): усилия по загружениям, РСУ, РСН и РСН max/min.
        private const string LoadCaseColumn = "Загружение";
        private const string RowPrefix = "Row.";

        /// <summary>
        /// Собирает каталог результатов видимых DirectShape: загружения и наличие РСН, РСН max/min и РСУ.
        /// </summary>
        public static LiraMosaicCatalog ReadCatalog(Document document, View view)
        {
            var loadCases = new HashSet<string>(StringComparer.Ordinal);
            bool hasRsn = false, hasRsnExtrema = false, hasRsu = false;

            foreach (DirectShape source in CollectDirectShapes(document, view))
            {
                Entity forces = GetEntity(source, ForcesSchemaGuid);
                if (forces != null && forces.Schema.GetField(LoadCasesField) != null)
                {
                    loadCases.UnionWith(forces.Get<IList<string>>(LoadCasesField));
                }

                hasRsn |= GetEntity(source, RsnSchemaGuid) != null;
                hasRsnExtrema |= GetEntity(source, RsnExtremaSchemaGuid) != null;
                hasRsu |= GetEntity(source, RsuSchemaGuid) != null;
            }

            var options = loadCases
                .OrderBy(value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : int.MaxValue)
                .ThenBy(value => value, StringComparer.Ordinal)
                .Select(value => new LiraLoadCaseOption(LiraLoadCaseKind.Ordinary, value, "Загружение " + value))
                .ToList();
            return new LiraMosaicCatalog(options, hasRsn, hasRsnExtrema, hasRsu);
        }

        /// <summary>
        /// Значения выбранного результата всех видимых DirectShape, у которых он есть.
        /// </summary>
        public static IReadOnlyList<double> CollectVisibleValues(Document document, View view, LiraMosaicSelection selection)
        {
            var values = new List<double>();
            foreach (DirectShape source in CollectDirectShapes(document, view))
            {
                if (TryGetValue(source, selection, out var value))
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>
        /// Читает значение выбранной компоненты для DirectShape: по загружению (экстремум по модулю среди сечений),
        /// экстремум по выбранным загружениям, по сочетанию РСН/РСУ или готовый экстремум РСН.
        /// </summary>
        public static bool TryGetValue(DirectShape source, LiraMosaicSelection selection, out double value)
        {
            value = 0;
            string component = selection.Component.StorageKey;

            // Mx, My и Qy есть и у стержней, и у пластин: компонента одного семейства не подписывает элементы другого.
            if (IsOtherFamily(source, selection.Component.Family))
            {
                return false;
            }

            if (!selection.UsesCombination)
            {
                var loadCases = selection.UsesSelectedLoadCaseExtrema
                    ? selection.SelectedLoadCases.Select(loadCase => loadCase.StorageValue)
                    : new[] { selection.LoadCase.StorageValue };
                return ReinforcementTextRules.TrySelectExtremum(
                    SelectValues(ReadRows(source, ForcesSchemaGuid), component, LoadCaseColumn, loadCases.ToList()),
                    selection.UsesSelectedLoadCaseExtrema ? selection.ExtremumMode : LiraLoadCaseExtremumMode.AbsoluteMaximum,
                    out value);
            }

            LiraCombinationOption combination = selection.Combination;
            if (combination.Storage == LiraCombinationStorage.Extrema)
            {
                // Готовый экстремум РСН хранится под ключом «Maximum N», «Minimum N», «AbsoluteMaximum N».
                foreach (var row in ReadRows(source, RsnExtremaSchemaGuid))
                {
                    if (TryParseNumber(row, combination.ExtremumMode + " " + component, out value))
                    {
                        return true;
                    }
                }
            }

            var rows = ReadRows(source, combination.Family == LiraCombinationFamily.Rsn ? RsnSchemaGuid : RsuSchemaGuid);
            return ReinforcementTextRules.TrySelectExtremum(
                SelectValues(rows, component, combination.FilterName, string.IsNullOrEmpty(combination.FilterName) ? null : new[] { combination.FilterValue }),
                combination.ExtremumMode,
                out value);
        }

        private static IEnumerable<DirectShape> CollectDirectShapes(Document document, View view)
        {
            return new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>();
        }

        private static bool IsOtherFamily(Element element, LiraResultFamily family)
        {
            string kind = new[] { ForcesSchemaGuid, RsnSchemaGuid, RsnExtremaSchemaGuid, RsuSchemaGuid }
                .Select(schemaGuid => GetEntity(element, schemaGuid))
                .Where(entity => entity != null)
                .Select(entity => entity.Get<string>(ElementKindField))
                .FirstOrDefault();
            return string.Equals(kind, family == LiraResultFamily.BarForces ? "Plate" : "Bar", StringComparison.Ordinal);
        }

        private static Entity GetEntity(Element element, Guid schemaGuid)
        {
            Schema schema = Schema.Lookup(schemaGuid);
            if (schema == null)
            {
                return null;
            }

            Entity entity = element.GetEntity(schema);
            return entity.IsValid() ? entity : null;
        }

        /// <summary>
        /// Восстанавливает строки таблицы из ключей «Row.0001.Имя» (одна строка хранится без префикса).
        /// </summary>
        private static List<Dictionary<string, string>> ReadRows(Element element, Guid schemaGuid)
        {
            var rows = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            Entity entity = GetEntity(element, schemaGuid);
            if (entity == null)
            {
                return new List<Dictionary<string, string>>();
            }

            var numericValues = entity.Get<IDictionary<string, double>>(NumericValuesField, UnitTypeId.General);
            var cells = numericValues.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value.ToString("R", CultureInfo.InvariantCulture)))
                .Concat(entity.Get<IDictionary<string, string>>(TextValuesField));
            foreach (var cell in cells)
            {
                string rowKey = string.Empty;
                string column = cell.Key;
                if (column.StartsWith(RowPrefix, StringComparison.Ordinal) && column.IndexOf('.', RowPrefix.Length) > 0)
                {
                    int separator = column.IndexOf('.', RowPrefix.Length);
                    rowKey = column.Substring(0, separator);
                    column = column.Substring(separator + 1);
                }

                if (!rows.TryGetValue(rowKey, out var row))
                {
                    row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    rows.Add(rowKey, row);
                }

                row[column] = cell.Value;
            }

            return rows.Values.ToList();
        }

        /// <summary>
        /// Числа компоненты из строк, где столбец фильтра равен одному из значений (без фильтра — из всех строк).
        /// </summary>
        private static IEnumerable<double> SelectValues(
            IEnumerable<Dictionary<string, string>> rows,
            string component,
            string filterColumn,
            ICollection<string> filterValues)
        {
            foreach (var row in rows)
            {
                if (filterValues != null
                    && (!row.TryGetValue(filterColumn, out var filterValue)
                        || !filterValues.Contains(filterValue, StringComparer.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (TryParseNumber(row, component, out var number))
                {
                    yield return number;
                }
            }
        }

        private static bool TryParseNumber(IReadOnlyDictionary<string, string> row, string column, out double number)
        {
            number = 0;
            return row.TryGetValue(column, out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
