/*
 * Turns gathered model, section, reinforcement, force and displacement data into named
 * LiraExportTable objects: each has a header list, and every row is built to match that header's
 * length and order. Node coordinates arrive in feet and are written in meters with
 * invariant-culture formatting. Force extrema are computed in two ways. CalculateForceExtrema
 * groups each element's records by design section. CalculateCombinationForceExtrema keeps one row
 * per element and records which combination produced each extreme. The Create*ExtremaExportTable
 * builders then read those shared rows once per extremum kind, so the rows are calculated once and
 * reused for the Maximum, Minimum and AbsoluteMaximum tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Builds one row per distinct nonzero node number used by any selected element, in
        /// ascending order; node entries equal to zero are skipped before deduplication.
        /// </summary>
        private static LiraExportTable CreateNodesExportTable(
            IReadOnlyList<LiraSelectedElement> elements,
            IReadOnlyDictionary<int, LiraNodeData> nodes)
        {
            var table = new LiraExportTable(
                "Узлы",
                new[] { "Узел", "X, м", "Y, м", "Z, м" });

            // Distinct runs before OrderBy, so a node shared by several elements appears once; for
            // example, elements with nodes {3,1,0} and {1,5} yield rows 1, 3, 5.
            foreach (var nodeNumber in elements.SelectMany(element => element.Element.NodeNumbers).Where(nodeNumber => nodeNumber != 0).Distinct().OrderBy(nodeNumber => nodeNumber))
            {
                var cells = new List<string> { nodeNumber.ToString(CultureInfo.InvariantCulture) };
                if (nodes.TryGetValue(nodeNumber, out var node))
                {
                    cells.Add(FormatCoordinateMeters(node.Point.X));
                    cells.Add(FormatCoordinateMeters(node.Point.Y));
                    cells.Add(FormatCoordinateMeters(node.Point.Z));
                }
                else
                {
                    cells.Add(string.Empty);
                    cells.Add(string.Empty);
                    cells.Add(string.Empty);
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        /// <summary>
        /// Converts feet to meters with the exact factor 0.3048, rounds to 9 decimals with
        /// midpoints away from zero, and prints at most 9 fractional digits with trailing zeros
        /// dropped; for example, 10 ft gives "3.048".
        /// </summary>
        private static string FormatCoordinateMeters(double coordinateFeet)
        {
            var value = Math.Round(coordinateFeet * 0.3048, 9, MidpointRounding.AwayFromZero);
            // A tiny negative input such as -1e-12 ft rounds to negative zero, which compares
            // equal to 0; assigning a plain 0 makes it print as "0" rather than "-0".
            if (value == 0)
            {
                value = 0;
            }

            return value.ToString("0.#########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The kind argument only decides whether the height and width columns exist; each row's
        /// values are still resolved with that element's own Kind, so a non-bar element in a bar
        /// table gets empty height and width cells.
        /// </summary>
        private static LiraExportTable CreateSectionsExportTable(
            IReadOnlyList<LiraSelectedElement> elements,
            LiraSectionData sectionData,
            LiraElementKind kind)
        {
            var columns = GetSectionColumns(kind == LiraElementKind.Bar);
            var headerCells = new List<string> { "Элемент" };
            headerCells.AddRange(columns);
            var table = new LiraExportTable("Сечения", headerCells);

            // Rows are sorted by element number regardless of the order of the selection list.
            foreach (var element in elements.OrderBy(element => element.Element.Number))
            {
                var section = GetSectionData(sectionData, element.Element.Number);
                var cells = new List<string> { element.Element.Number.ToString(CultureInfo.InvariantCulture) };
                AddSectionCells(cells, columns, section, element.Kind);
                table.Rows.Add(cells);
            }

            return table;
        }

        /// <summary>
        /// Chooses the column layout from the export options, so a layout that includes bars always
        /// carries the bar height and width columns.
        /// </summary>
        private static List<string> GetSectionColumns(LiraCsvExportOptions options)
        {
            return GetSectionColumns(options.IncludeBars);
        }

        /// <summary>
        /// The combined section column always comes first; height and width are appended only for
        /// bar layouts, and the section builders rely on this order when filling cells.
        /// </summary>
        private static List<string> GetSectionColumns(bool includeBarDimensions)
        {
            var columns = new List<string> { SectionColumnName };
            if (includeBarDimensions)
            {
                columns.Add(SectionHeightColumnName);
                columns.Add(SectionWidthColumnName);
            }

            return columns;
        }

        /// <summary>
        /// Resolves values into a map keyed by column name, then emits them in the columns' order,
        /// so the cell order always follows the header and a column without a value becomes an
        /// empty cell.
        /// </summary>
        private static void AddSectionCells(
            List<string> cells,
            IReadOnlyList<string> columns,
            LiraElementSectionData section,
            LiraElementKind kind)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            SetSectionValues(values, columns, section, kind);
            foreach (var column in columns)
            {
                cells.Add(values.TryGetValue(column, out var value) ? value : string.Empty);
            }
        }

        private static void SetSectionValues(
            Dictionary<string, string> values,
            IReadOnlyList<string> columns,
            LiraElementSectionData section,
            LiraElementKind kind)
        {
            foreach (var column in columns)
            {
                values[column] = GetSectionColumnValue(section, kind, column);
            }
        }

        /// <summary>
        /// A null section, which GetSectionData returns for elements without section data, makes
        /// every column empty; height and width are filled only for bars, and an unknown column
        /// name yields an empty string.
        /// </summary>
        private static string GetSectionColumnValue(
            LiraElementSectionData section,
            LiraElementKind kind,
            string column)
        {
            if (section == null)
            {
                return string.Empty;
            }

            if (column == SectionColumnName)
            {
                return GetSectionDisplayValue(section, kind);
            }

            if (kind == LiraElementKind.Bar && column == SectionHeightColumnName)
            {
                return section.Height ?? string.Empty;
            }

            if (kind == LiraElementKind.Bar && column == SectionWidthColumnName)
            {
                return section.Width ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Plates show their height as the whole section value. Other elements fall through a
        /// priority chain: a non-blank shape first, then "height Х width" when both are non-blank
        /// (for example, Height "40" and Width "20" give "40 Х 20"), then the section type, and
        /// finally the stiffness name or an empty string.
        /// </summary>
        private static string GetSectionDisplayValue(LiraElementSectionData section, LiraElementKind kind)
        {
            if (kind == LiraElementKind.Plate)
            {
                return section.Height ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(section.Shape))
            {
                return section.Shape;
            }

            if (!string.IsNullOrWhiteSpace(section.Height) && !string.IsNullOrWhiteSpace(section.Width))
            {
                return section.Height + " Х " + section.Width;
            }

            if (!string.IsNullOrWhiteSpace(section.SectionType))
            {
                return section.SectionType;
            }

            return section.StiffnessName ?? string.Empty;
        }

        /// <summary>
        /// A null section source or an element number absent from its Elements map both yield null,
        /// which the cell builders turn into empty cells.
        /// </summary>
        private static LiraElementSectionData GetSectionData(
            LiraSectionData sectionData,
            int elementNumber)
        {
            if (sectionData == null)
            {
                return null;
            }

            return sectionData.Elements.TryGetValue(elementNumber, out var section)
                ? section
                : null;
        }

        /// <summary>
        /// The error column is added only when at least one element has errors, so the header and
        /// every row gain the extra cell together. Rows follow the enumeration order of
        /// ValuesByElement and are not re-sorted here.
        /// </summary>
        private static LiraExportTable CreateReinforcementExportTable(LiraReinforcementExportData reinforcementData)
        {
            var columns = reinforcementData.Columns.ToList();
            var includeErrors = reinforcementData.ErrorsByElement.Count > 0;
            var headerCells = new List<string> { "Элемент" };
            headerCells.AddRange(columns);
            if (includeErrors)
            {
                headerCells.Add("Ошибки армирования");
            }

            var table = new LiraExportTable("Арматура", headerCells);
            foreach (var elementRow in reinforcementData.ValuesByElement)
            {
                var cells = new List<string> { elementRow.Key.ToString(CultureInfo.InvariantCulture) };
                foreach (var column in columns)
                {
                    cells.Add(elementRow.Value.TryGetValue(column, out var value) ? value : string.Empty);
                }

                // Uses the same includeErrors flag as the header, so an element without errors
                // gets an empty cell and the row stays aligned.
                if (includeErrors)
                {
                    cells.Add(reinforcementData.ErrorsByElement.TryGetValue(elementRow.Key, out var errors)
                        ? errors
                        : string.Empty);
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        private static LiraExportTable CreateForcesExportTable(LiraForcesExportData forcesData)
        {
            return CreateForcesExportTable(forcesData, "Усилия");
        }

        /// <summary>
        /// Writes one table row per force record, repeating the element number on each. Cells
        /// follow forcesData.Columns, and a column missing from a record yields an empty cell.
        /// </summary>
        private static LiraExportTable CreateForcesExportTable(LiraForcesExportData forcesData, string tableName)
        {
            var headerCells = new List<string> { "Элемент" };
            headerCells.AddRange(forcesData.Columns);
            var table = new LiraExportTable(tableName, headerCells);

            foreach (var rows in forcesData.RowsByElement)
            {
                foreach (var row in rows.Value)
                {
                    var cells = new List<string> { rows.Key.ToString(CultureInfo.InvariantCulture) };
                    foreach (var column in forcesData.Columns)
                    {
                        cells.Add(row.TryGetValue(column, out var value) ? value : string.Empty);
                    }

                    table.Rows.Add(cells);
                }
            }

            return table;
        }

        /// <summary>
        /// The requested node list is deduplicated and sorted, but unlike the nodes table, a node
        /// with no displacement data is skipped entirely instead of producing a blank row. A node
        /// with several records gets one row per record.
        /// </summary>
        private static LiraExportTable CreateDisplacementsExportTable(
            IEnumerable<int> nodeNumbers,
            LiraNodeDisplacementsExportData displacementData)
        {
            var headerCells = new List<string> { "Узел" };
            headerCells.AddRange(displacementData.Columns);
            var table = new LiraExportTable("Перемещения", headerCells);

            foreach (var nodeNumber in nodeNumbers.Distinct().OrderBy(number => number))
            {
                if (!displacementData.RowsByNode.TryGetValue(nodeNumber, out var rows))
                {
                    continue;
                }

                foreach (var row in rows)
                {
                    var cells = new List<string> { nodeNumber.ToString(CultureInfo.InvariantCulture) };
                    foreach (var column in displacementData.Columns)
                    {
                        cells.Add(row.TryGetValue(column, out var value) ? value : string.Empty);
                    }

                    table.Rows.Add(cells);
                }
            }

            return table;
        }

        /// <summary>
        /// Rows are added exactly as supplied, with no padding or reordering, so their alignment
        /// with data.Columns depends on the caller.
        /// </summary>
        private static LiraExportTable CreateTabularExportTable(string name, LiraTabularExportData data)
        {
            var table = new LiraExportTable(name, data.Columns);
            foreach (var row in data.Rows)
            {
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Returns true if any of the listed element-based exports is enabled. Options not in this
        /// list, such as displacement export, do not by themselves require choosing an element
        /// type.
        /// </summary>
        private static bool RequiresElementTypeSelection(LiraCsvExportOptions options)
        {
            return options.ExportElements
                || options.ExportNodes
                || options.ExportSections
                || options.ExportForces
                || options.ExportForceExtrema
                || options.ExportRsu
                || options.ExportRsuExtrema
                || options.ExportRsn
                || options.ExportRsnExtrema
                || options.ExportBarReinforcement
                || options.ExportPlateReinforcement;
        }

        /// <summary>
        /// Computes the per-element extrema and the metadata columns once, then builds three tables
        /// from the same rows; the tables differ only in which extremum they read.
        /// </summary>
        private static IReadOnlyList<LiraExportTable> CreateCombinationForceExtremaExportTables(
            LiraForcesExportData forcesData)
        {
            var rows = CalculateCombinationForceExtrema(forcesData);
            var metadataColumns = GetCombinationMetadataColumns(forcesData);
            return new[]
            {
                CreateCombinationForceExtremaExportTable(
                    "Maximum",
                    forcesData.ForceComponents,
                    metadataColumns,
                    rows,
                    ForceExtremumKind.Maximum),
                CreateCombinationForceExtremaExportTable(
                    "Minimum",
                    forcesData.ForceComponents,
                    metadataColumns,
                    rows,
                    ForceExtremumKind.Minimum),
                CreateCombinationForceExtremaExportTable(
                    "AbsoluteMaximum",
                    forcesData.ForceComponents,
                    metadataColumns,
                    rows,
                    ForceExtremumKind.AbsoluteMaximum)
            };
        }

        /// <summary>
        /// Lays out, for each kind in turn and within it each component, a pair of columns: the
        /// combination descriptor, then the value. With 3 components that gives 1 + 3 × 3 × 2 = 19
        /// columns. The cell loops below must follow the same kind-then-component order as the
        /// header loops.
        /// </summary>
        private static LiraExportTable CreateCombinedCombinationForceExtremaExportTable(
            LiraForcesExportData forcesData,
            string tableName)
        {
            var rows = CalculateCombinationForceExtrema(forcesData);
            var metadataColumns = GetCombinationMetadataColumns(forcesData);
            var header = new List<string> { "Элемент" };
            var kinds = new[]
            {
                ForceExtremumKind.Maximum,
                ForceExtremumKind.Minimum,
                ForceExtremumKind.AbsoluteMaximum
            };
            foreach (var kind in kinds)
            {
                // The kind name plus a space prefixes each header, for example "Maximum N", so the
                // three kinds stay distinguishable in one table.
                var prefix = GetForceExtremumName(kind) + " ";
                foreach (var component in forcesData.ForceComponents)
                {
                    AddCombinationForceExtremumHeader(header, prefix, component, metadataColumns);
                }
            }

            var table = new LiraExportTable(tableName, header);
            foreach (var row in rows)
            {
                var cells = new List<string> { row.ElementNumber.ToString(CultureInfo.InvariantCulture) };
                foreach (var kind in kinds)
                {
                    foreach (var component in forcesData.ForceComponents)
                    {
                        AddCombinationForceExtremumCells(cells, GetForceExtremum(row, component, kind), metadataColumns);
                    }
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        /// <summary>
        /// Produces the single-kind table: after the element column, each component contributes a
        /// combination column and a value column, without a kind prefix.
        /// </summary>
        private static LiraExportTable CreateCombinationForceExtremaExportTable(
            string tableName,
            IReadOnlyList<string> components,
            IReadOnlyList<string> metadataColumns,
            IReadOnlyList<ForceExtremaElementRow> rows,
            ForceExtremumKind kind)
        {
            var header = new List<string> { "Элемент" };
            foreach (var component in components)
            {
                AddCombinationForceExtremumHeader(header, string.Empty, component, metadataColumns);
            }

            var table = new LiraExportTable(tableName, header);

            foreach (var row in rows)
            {
                var cells = new List<string> { row.ElementNumber.ToString(CultureInfo.InvariantCulture) };
                foreach (var component in components)
                {
                    AddCombinationForceExtremumCells(cells, GetForceExtremum(row, component, kind), metadataColumns);
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        /// <summary>
        /// Works across all records of an element, ignoring design sections, so each result row has
        /// an empty section. A record is skipped for a component when the component is absent, its
        /// text does not parse as a number, or the number is NaN or infinite. Each kept value is
        /// passed to Consider together with its original text and the full record, so the value can
        /// later be written as the source text, alongside the combination that produced it.
        /// </summary>
        private static IReadOnlyList<ForceExtremaElementRow> CalculateCombinationForceExtrema(
            LiraForcesExportData forcesData)
        {
            var result = new List<ForceExtremaElementRow>();
            foreach (var elementRow in forcesData.RowsByElement)
            {
                var row = new ForceExtremaElementRow(elementRow.Key, string.Empty);
                foreach (var component in forcesData.ForceComponents)
                {
                    var componentExtrema = new ForceComponentExtrema();
                    foreach (var values in elementRow.Value)
                    {
                        if (!values.TryGetValue(component, out var text) ||
                            !TryReadNumber(text, out var value) ||
                            double.IsNaN(value) ||
                            double.IsInfinity(value))
                        {
                            continue;
                        }

                        componentExtrema.Consider(value, text, values);
                    }

                    // Every listed component gets an entry even if no record contributed a value,
                    // so GetForceExtremum finds the component and only the stored extremum may be
                    // missing.
                    row.Components[component] = componentExtrema;
                }

                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Treats every force column except the components themselves and the force error column as
        /// describing the combination. Order follows forcesData.Columns, which fixes the order of
        /// the parts joined into each combination cell.
        /// </summary>
        private static IReadOnlyList<string> GetCombinationMetadataColumns(LiraForcesExportData forcesData)
        {
            var componentNames = new HashSet<string>(forcesData.ForceComponents, StringComparer.Ordinal);
            return forcesData.Columns
                .Where(column => !componentNames.Contains(column) &&
                                 !string.Equals(column, "Ошибки усилий", StringComparison.Ordinal))
                .ToList();
        }

        private static void AddCombinationForceExtremumHeader(
            ICollection<string> header,
            string prefix,
            string component,
            IReadOnlyList<string> metadataColumns)
        {
            var baseName = prefix + component;
            // The combination header lists the metadata column names joined by "_"; for example,
            // metadata columns A and B give "N Сочетание (A_B)".
            header.Add(baseName + " Сочетание (" + string.Join("_", metadataColumns) + ")");
            header.Add(baseName);
        }

        /// <summary>
        /// A null extremum still adds two empty cells, which keeps the row aligned with the two
        /// header cells added per component.
        /// </summary>
        private static void AddCombinationForceExtremumCells(
            ICollection<string> cells,
            ForceExtremum extremum,
            IReadOnlyList<string> metadataColumns)
        {
            if (extremum == null)
            {
                cells.Add(string.Empty);
                cells.Add(string.Empty);
                return;
            }

            // Joins the source record's metadata values with "_" in metadata-column order, for
            // example "3_1" for values 3 and 1. A column absent from the record contributes an
            // empty part.
            cells.Add(string.Join("_", metadataColumns.Select(column => GetForceValue(extremum.Source, column))));
            cells.Add(extremum.Value);
        }

        /// <summary>
        /// Same three-table pattern as the combination version, but each row here is keyed by
        /// element and design section.
        /// </summary>
        private static IReadOnlyList<LiraExportTable> CreateForceExtremaExportTables(LiraForcesExportData forcesData)
        {
            var rows = CalculateForceExtrema(forcesData);
            return new[]
            {
                CreateForceExtremaExportTable("Maximum", forcesData.ForceComponents, rows, ForceExtremumKind.Maximum),
                CreateForceExtremaExportTable("Minimum", forcesData.ForceComponents, rows, ForceExtremumKind.Minimum),
                CreateForceExtremaExportTable("AbsoluteMaximum", forcesData.ForceComponents, rows, ForceExtremumKind.AbsoluteMaximum)
            };
        }

        /// <summary>
        /// Adds the element and design-section key columns first, then five columns for each kind
        /// and component pair, in kind-then-component order. The loops that fill cells must keep
        /// this nesting.
        /// </summary>
        private static LiraExportTable CreateCombinedForceExtremaExportTable(LiraForcesExportData forcesData)
        {
            var rows = CalculateForceExtrema(forcesData);
            var header = new List<string> { "Элемент", "Расчетное сечение" };
            var kinds = new[]
            {
                ForceExtremumKind.Maximum,
                ForceExtremumKind.Minimum,
                ForceExtremumKind.AbsoluteMaximum
            };
            foreach (var kind in kinds)
            {
                var prefix = GetForceExtremumName(kind) + " ";
                foreach (var component in forcesData.ForceComponents)
                {
                    AddForceExtremumHeader(header, prefix, component);
                }
            }

            var table = new LiraExportTable("Усилия max-min", header);
            foreach (var row in rows)
            {
                var cells = CreateForceExtremaKeyCells(row);
                foreach (var kind in kinds)
                {
                    foreach (var component in forcesData.ForceComponents)
                    {
                        AddForceExtremumCells(cells, GetForceExtremum(row, component, kind));
                    }
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        private static LiraExportTable CreateForceExtremaExportTable(
            string tableName,
            IReadOnlyList<string> components,
            IReadOnlyList<ForceExtremaElementRow> rows,
            ForceExtremumKind kind)
        {
            var header = new List<string> { "Элемент", "Расчетное сечение" };
            foreach (var component in components)
            {
                AddForceExtremumHeader(header, string.Empty, component);
            }

            var table = new LiraExportTable(tableName, header);

            foreach (var row in rows)
            {
                var cells = CreateForceExtremaKeyCells(row);
                foreach (var component in components)
                {
                    AddForceExtremumCells(cells, GetForceExtremum(row, component, kind));
                }

                table.Rows.Add(cells);
            }

            return table;
        }

        /// <summary>
        /// Splits each element's records by the value of the design-section column; records lacking
        /// that column fall into the group keyed by an empty string. Groups are ordered by numeric
        /// section value, and any key that does not parse sorts last at double.MaxValue. Because
        /// OrderBy is stable, such keys keep their order of first appearance. Extrema are then
        /// taken within each group using the same skip rules as the combination version.
        /// </summary>
        private static IReadOnlyList<ForceExtremaElementRow> CalculateForceExtrema(
            LiraForcesExportData forcesData)
        {
            var result = new List<ForceExtremaElementRow>();
            foreach (var elementRows in forcesData.RowsByElement)
            {
                var sectionRows = elementRows.Value
                    .GroupBy(row => GetForceValue(row, "Расчетное сечение"))
                    .OrderBy(group => GetSectionSortValue(group.Key));

                foreach (var sectionRow in sectionRows)
                {
                    var row = new ForceExtremaElementRow(elementRows.Key, sectionRow.Key);
                    foreach (var component in forcesData.ForceComponents)
                    {
                        var componentExtrema = new ForceComponentExtrema();
                        foreach (var values in sectionRow)
                        {
                            if (!values.TryGetValue(component, out var text) ||
                                !TryReadNumber(text, out var value) ||
                                double.IsNaN(value) ||
                                double.IsInfinity(value))
                            {
                                continue;
                            }

                            componentExtrema.Consider(value, text, values);
                        }

                        row.Components[component] = componentExtrema;
                    }

                    // One result row per element and section pair, so an element with sections 0
                    // and 1 produces two consecutive rows.
                    result.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds five headers per component: the value itself, then four columns copied from the
        /// record that produced it. AddForceExtremumCells must emit exactly five cells in the same
        /// order.
        /// </summary>
        private static void AddForceExtremumHeader(ICollection<string> header, string prefix, string component)
        {
            var baseName = prefix + component;
            header.Add(baseName);
            header.Add(baseName + " Загружение");
            header.Add(baseName + " Форма");
            header.Add(baseName + " Тип формы");
            header.Add(baseName + " История");
        }

        /// <summary>
        /// Returns a fresh list so the component cells can be appended to it without touching other
        /// rows.
        /// </summary>
        private static List<string> CreateForceExtremaKeyCells(ForceExtremaElementRow row)
        {
            return new List<string>
            {
                row.ElementNumber.ToString(CultureInfo.InvariantCulture),
                row.Section
            };
        }

        /// <summary>
        /// Five empty cells for a missing extremum match the five headers from
        /// AddForceExtremumHeader; the value cell is the original source text, not a reformatted
        /// number.
        /// </summary>
        private static void AddForceExtremumCells(ICollection<string> cells, ForceExtremum extremum)
        {
            if (extremum == null)
            {
                for (var i = 0; i < 5; i++)
                {
                    cells.Add(string.Empty);
                }

                return;
            }

            cells.Add(extremum.Value);
            cells.Add(GetForceValue(extremum.Source, "Загружение"));
            cells.Add(GetForceValue(extremum.Source, "Форма"));
            cells.Add(GetForceValue(extremum.Source, "Тип формы"));
            cells.Add(GetForceValue(extremum.Source, "История"));
        }

        /// <summary>
        /// Returns null when the component has no entry in the row. The default branch covers
        /// AbsoluteMaximum and any other enum value, so an unlisted kind reads the absolute
        /// maximum.
        /// </summary>
        private static ForceExtremum GetForceExtremum(
            ForceExtremaElementRow row,
            string component,
            ForceExtremumKind kind)
        {
            if (!row.Components.TryGetValue(component, out var componentExtrema))
            {
                return null;
            }

            switch (kind)
            {
                case ForceExtremumKind.Maximum:
                    return componentExtrema.Maximum;
                case ForceExtremumKind.Minimum:
                    return componentExtrema.Minimum;
                default:
                    return componentExtrema.AbsoluteMaximum;
            }
        }

        /// <summary>
        /// These names serve both as separate table names and as the header prefixes in the
        /// combined tables; the default branch mirrors GetForceExtremum.
        /// </summary>
        private static string GetForceExtremumName(ForceExtremumKind kind)
        {
            switch (kind)
            {
                case ForceExtremumKind.Maximum:
                    return "Maximum";
                case ForceExtremumKind.Minimum:
                    return "Minimum";
                default:
                    return "AbsoluteMaximum";
            }
        }

        /// <summary>
        /// Tolerates a null record as well as a missing column, returning an empty string either
        /// way, so the cell builders never need their own null checks.
        /// </summary>
        private static string GetForceValue(IReadOnlyDictionary<string, string> values, string column)
        {
            return values != null && values.TryGetValue(column, out var value)
                ? value
                : string.Empty;
        }

        /// <summary>
        /// A section text that does not parse as a number maps to double.MaxValue, which pushes
        /// non-numeric sections after all numeric ones.
        /// </summary>
        private static double GetSectionSortValue(string section)
        {
            return TryReadNumber(section, out var value) ? value : double.MaxValue;
        }
    }
}
