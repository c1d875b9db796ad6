/*
 * Reads table exports (CSV or Excel) from one folder and collects results per element number:
 * reinforcement values plus text summaries of sections, forces and combination results. Read turns
 * the caller's flags and element sets into one request per file kind. For each kind it picks the
 * newest file whose name starts with that kind's numeric prefix, or records a warning when none
 * matches. The chosen files are opened through one TabularFileReader, and each table goes by kind
 * to ReadReinforcementTable or ReadPayloadTable. Both filter rows by the target elements, skip
 * columns the row's error cell marks as unavailable, and write into a single
 * LiraFolderResultsReadResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CreateDirectShapes;

internal static class LiraResultFolderReader
{
    /// <summary>
    /// Headers are matched case-insensitively after NormalizeHeader trims whitespace and a leading
    /// byte order mark.
    /// </summary>
    private const string ElementColumn = "Элемент";
    private const string ReinforcementErrorsColumn = "Ошибки армирования";
    private const string ForceErrorsColumn = "Ошибки усилий";
    private const string LoadCaseColumn = "Загружение";

    /// <summary>
    /// Every kind except None has its own file name prefix in GetResultFilePrefix; None marks a
    /// file whose name matches no prefix.
    /// </summary>
    private enum ResultFileKind
    {
        None,
        BarSections,
        PlateSections,
        BarReinforcement,
        PlateReinforcement,
        BarForces,
        PlateForces,
        BarForceExtrema,
        PlateForceExtrema,
        BarRsu,
        PlateRsu,
        BarRsuExtrema,
        PlateRsuExtrema,
        BarRsn,
        PlateRsn,
        BarRsnExtrema,
        PlateRsnExtrema
    }

    /// <summary>
    /// Pairs a file kind with the element numbers whose rows should be taken from that file;
    /// SelectedResultFile below adds the path chosen for the kind.
    /// </summary>
    private class ResultFileRequest
    {
        public ResultFileRequest(ResultFileKind kind, ISet<int> elementNumbers)
        {
            Kind = kind;
            ElementNumbers = elementNumbers;
        }

        public ResultFileKind Kind { get; }
        public ISet<int> ElementNumbers { get; }
    }

    private sealed class SelectedResultFile : ResultFileRequest
    {
        public SelectedResultFile(string path, ResultFileKind kind, ISet<int> elementNumbers)
            : base(kind, elementNumbers)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// Looks only at the folder's top level, as EnumerateFiles does by default. A null, blank or
    /// missing folder returns false instead of throwing.
    /// </summary>
    public static bool ContainsResultFiles(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return false;

        return Directory.EnumerateFiles(folderPath)
            .Any(path => IsSupportedTableFile(path) && GetResultFileKind(path) != ResultFileKind.None);
    }

    public static LiraFolderResultsReadResult Read(
        string folderPath,
        ISet<int> barElementNumbers,
        ISet<int> plateElementNumbers,
        ISet<int> unknownElementNumbers,
        bool readBarReinforcement,
        bool readPlateReinforcement,
        bool readSections,
        bool readForces,
        bool readForceExtrema,
        bool readRsu,
        bool readRsuExtrema,
        bool readRsn,
        bool readRsnExtrema)
    {
        // A null path becomes an empty string before being resolved to a full path; a folder that
        // does not exist throws, naming the resolved path.
        string folder = Path.GetFullPath(folderPath ?? string.Empty);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("Папка выгрузки не найдена: " + folder);

        LiraFolderResultsReadResult result = new LiraFolderResultsReadResult();
        // Unknown element numbers join both target sets, so such an element is looked for in bar
        // files and in plate files. Union builds new sets, so the caller's sets are not changed.
        HashSet<int> barTargets = Union(barElementNumbers, unknownElementNumbers);
        HashSet<int> plateTargets = Union(plateElementNumbers, unknownElementNumbers);
        List<ResultFileRequest> requests = new List<ResultFileRequest>();

        // A kind is requested only when its flag is set and its target set is non-empty; for
        // example, readSections with no plate targets requests BarSections alone.
        if (readBarReinforcement && barTargets.Count > 0)
            requests.Add(new ResultFileRequest(ResultFileKind.BarReinforcement, barTargets));
        if (readPlateReinforcement && plateTargets.Count > 0)
            requests.Add(new ResultFileRequest(ResultFileKind.PlateReinforcement, plateTargets));

        if (readSections)
        {
            if (barTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.BarSections, barTargets));
            if (plateTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.PlateSections, plateTargets));
        }

        if (readForces)
        {
            if (barTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.BarForces, barTargets));
            if (plateTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.PlateForces, plateTargets));
        }

        if (readForceExtrema)
        {
            if (barTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.BarForceExtrema, barTargets));
            if (plateTargets.Count > 0)
                requests.Add(new ResultFileRequest(ResultFileKind.PlateForceExtrema, plateTargets));
        }

        // The four combination groups follow the same flag-and-non-empty pattern through
        // AddCombinationRequests.
        AddCombinationRequests(requests, barTargets, plateTargets, readRsu, ResultFileKind.BarRsu, ResultFileKind.PlateRsu);
        AddCombinationRequests(requests, barTargets, plateTargets, readRsuExtrema, ResultFileKind.BarRsuExtrema, ResultFileKind.PlateRsuExtrema);
        AddCombinationRequests(requests, barTargets, plateTargets, readRsn, ResultFileKind.BarRsn, ResultFileKind.PlateRsn);
        AddCombinationRequests(requests, barTargets, plateTargets, readRsnExtrema, ResultFileKind.BarRsnExtrema, ResultFileKind.PlateRsnExtrema);

        // The folder is listed once and the list is reused for every request; only files with a
        // supported table extension remain.
        List<string> files = Directory.EnumerateFiles(folder)
            .Where(IsSupportedTableFile)
            .ToList();

        List<SelectedResultFile> selectedFiles = new List<SelectedResultFile>();
        foreach (ResultFileRequest request in requests)
        {
            // A kind with no matching file only adds a warning; the other requests are still
            // served.
            string latestFile = FindLatestFile(files, request.Kind);
            if (latestFile == null)
            {
                AddMissingFileWarning(result, request.Kind);
                continue;
            }

            selectedFiles.Add(new SelectedResultFile(latestFile, request.Kind, request.ElementNumbers));
            result.AddSourceFile(latestFile);
        }

        // The reader is given each selected path once, compared case-insensitively, and is
        // disposed only after every selected table has been read.
        using (TabularFileReader tableReader = new TabularFileReader(selectedFiles.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase)))
        {
            foreach (SelectedResultFile file in selectedFiles)
            {
                TabularData table = tableReader.Read(file.Path);
                // Force tables pass the force error column and also collect load cases; RSU and
                // RSN tables pass only the error column; section and extrema tables pass neither.
                switch (file.Kind)
                {
                    case ResultFileKind.BarReinforcement:
                        ReadReinforcementTable(table, file.Path, file.ElementNumbers, true, result.Reinforcement);
                        break;
                    case ResultFileKind.PlateReinforcement:
                        ReadReinforcementTable(table, file.Path, file.ElementNumbers, false, result.Reinforcement);
                        break;
                    case ResultFileKind.BarSections:
                    case ResultFileKind.PlateSections:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, null, result.Analysis.SectionValues, result.Analysis, null);
                        break;
                    case ResultFileKind.BarForces:
                    case ResultFileKind.PlateForces:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, ForceErrorsColumn, result.Analysis.ForceValues, result.Analysis, result.Analysis.LoadCaseValues);
                        break;
                    case ResultFileKind.BarForceExtrema:
                    case ResultFileKind.PlateForceExtrema:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, null, result.Analysis.ForceExtremaValues, result.Analysis, null);
                        break;
                    case ResultFileKind.BarRsu:
                    case ResultFileKind.PlateRsu:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, ForceErrorsColumn, result.Analysis.RsuValues, result.Analysis, null);
                        break;
                    case ResultFileKind.BarRsuExtrema:
                    case ResultFileKind.PlateRsuExtrema:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, null, result.Analysis.RsuExtremaValues, result.Analysis, null);
                        break;
                    case ResultFileKind.BarRsn:
                    case ResultFileKind.PlateRsn:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, ForceErrorsColumn, result.Analysis.RsnValues, result.Analysis, null);
                        break;
                    case ResultFileKind.BarRsnExtrema:
                    case ResultFileKind.PlateRsnExtrema:
                        ReadPayloadTable(table, file.Path, file.ElementNumbers, null, result.Analysis.RsnExtremaValues, result.Analysis, null);
                        break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the bar and plate requests for one combination group when requested, skipping a side
    /// whose target set is empty.
    /// </summary>
    private static void AddCombinationRequests(
        ICollection<ResultFileRequest> requests,
        ISet<int> bars,
        ISet<int> plates,
        bool requested,
        ResultFileKind barKind,
        ResultFileKind plateKind)
    {
        if (!requested)
            return;

        if (bars.Count > 0)
            requests.Add(new ResultFileRequest(barKind, bars));
        if (plates.Count > 0)
            requests.Add(new ResultFileRequest(plateKind, plates));
    }

    /// <summary>
    /// For each row whose element number is in the target set, converts recognised headers to
    /// storage keys and stores the parsed numbers. Bars also get a text summary; plates also get
    /// values under named plate parameters. Objects already held in the result for the element are
    /// reused, so several rows or files feed one object per element.
    /// </summary>
    private static void ReadReinforcementTable(
        TabularData table,
        string filePath,
        ISet<int> targetElements,
        bool bars,
        LiraReinforcementReadResult result)
    {
        // The element column is required and its absence throws with the file name; the error
        // column is optional, and at -1 GetCell returns empty text, so no column is marked
        // unavailable.
        int elementColumn = RequireColumn(table, filePath, ElementColumn);
        int errorsColumn = FindColumn(table, ReinforcementErrorsColumn);
        foreach (IReadOnlyList<string> row in table.Rows)
        {
            int elementNumber;
            if (!TryReadPositiveInt(GetCell(row, elementColumn), out elementNumber)
                || !targetElements.Contains(elementNumber))
            {
                continue;
            }

            HashSet<string> unavailableColumns = ReadUnavailableColumns(
                GetCell(row, errorsColumn),
                elementNumber,
                result.AddWarning);
            if (!result.StorageValues.TryGetValue(elementNumber, out LiraReinforcementStorageValues storageValues))
                storageValues = new LiraReinforcementStorageValues(bars ? "Bar" : "Plate");
            PlateReinforcementValues plateValues = null;
            // plateValues stays null for bars; it is only touched in the plate branches below.
            if (!bars && !result.PlateValues.TryGetValue(elementNumber, out plateValues))
                plateValues = new PlateReinforcementValues();
            List<string> barValueParts = new List<string>();

            for (int column = 0; column < table.Header.Count; column++)
            {
                if (column == elementColumn || column == errorsColumn)
                    continue;

                string header = NormalizeHeader(table.Header[column]);
                string storageKey;
                double value;
                // A column is used only when the row's error cell did not flag it, its header maps
                // to a storage key, and its cell parses as a number.
                if (unavailableColumns.Contains(header)
                    || !TryGetReinforcementStorageKey(header, bars, out storageKey)
                    || !TryReadDouble(GetCell(row, column), out value))
                {
                    continue;
                }

                storageValues.Set(storageKey, value);
                if (bars)
                {
                    // The summary keeps the cell's own text with commas turned into dots, for
                    // example "Сечение 1 Полное AS1=0.5".
                    barValueParts.Add(header + "=" + NormalizeValue(GetCell(row, column)));
                }
                else
                {
                    // Only AS and ASW keys have plate parameter names; percentage and crack keys
                    // are kept in storageValues alone.
                    string plateParameterName = GetPlateParameterName(storageKey);
                    if (plateParameterName != null)
                        plateValues.Set(plateParameterName, value);
                }
            }

            // A new storage object is added only when at least one value was set, so a row
            // yielding nothing creates no entry.
            if (storageValues.Values.Count > 0)
                result.StorageValues[elementNumber] = storageValues;

            // The bar summary is assigned per row rather than appended, so it reflects the last
            // row read for that bar.
            if (bars && barValueParts.Count > 0)
                result.BarValues[elementNumber] = string.Join("; ", barValueParts);
            else if (!bars && plateValues.Values.Count > 0)
                result.PlateValues[elementNumber] = plateValues;
        }
    }

    /// <summary>
    /// Builds one text per element: each row becomes "header=value; header=value", and several rows
    /// for the same element are joined with " | ". When a load case destination is given, distinct
    /// load case names per element are also collected and written sorted.
    /// </summary>
    private static void ReadPayloadTable(
        TabularData table,
        string filePath,
        ISet<int> targetElements,
        string errorsColumnName,
        IDictionary<int, string> destination,
        LiraDirectShapeResultData result,
        IDictionary<int, string> loadCasesDestination = null)
    {
        int elementColumn = RequireColumn(table, filePath, ElementColumn);
        // -1 means no error column: none was named, or the named one is not in the header.
        int errorsColumn = string.IsNullOrWhiteSpace(errorsColumnName)
            ? -1
            : FindColumn(table, errorsColumnName);
        // The load case column is looked up only when load cases are wanted. It is not skipped in
        // the loop below, so its value also appears among the row's parts.
        int loadCaseColumn = loadCasesDestination == null ? -1 : FindColumn(table, LoadCaseColumn);
        Dictionary<int, List<string>> rowsByElement = new Dictionary<int, List<string>>();
        Dictionary<int, HashSet<string>> loadCasesByElement = new Dictionary<int, HashSet<string>>();

        foreach (IReadOnlyList<string> row in table.Rows)
        {
            int elementNumber;
            if (!TryReadPositiveInt(GetCell(row, elementColumn), out elementNumber)
                || !targetElements.Contains(elementNumber))
            {
                continue;
            }

            HashSet<string> unavailableColumns = ReadUnavailableColumns(
                GetCell(row, errorsColumn),
                elementNumber,
                result.AddWarning);
            List<string> parts = new List<string>();
            for (int column = 0; column < table.Header.Count; column++)
            {
                if (column == elementColumn || column == errorsColumn)
                    continue;

                string header = NormalizeHeader(table.Header[column]);
                string value = GetCell(row, column).Trim();
                // Columns with an empty header or empty cell are dropped, as are columns flagged
                // in the row's error cell.
                if (header.Length == 0 || value.Length == 0 || unavailableColumns.Contains(header))
                    continue;

                parts.Add(header + "=" + NormalizeValue(value));
            }

            // A row with no remaining parts adds no text, but its load case is still counted
            // below.
            if (parts.Count > 0)
            {
                List<string> valuesForElement;
                if (!rowsByElement.TryGetValue(elementNumber, out valuesForElement))
                {
                    valuesForElement = new List<string>();
                    rowsByElement.Add(elementNumber, valuesForElement);
                }

                valuesForElement.Add(string.Join("; ", parts));
            }

            if (loadCaseColumn >= 0)
            {
                string loadCase = GetCell(row, loadCaseColumn).Trim();
                if (loadCase.Length > 0)
                {
                    HashSet<string> loadCases;
                    if (!loadCasesByElement.TryGetValue(elementNumber, out loadCases))
                    {
                        loadCases = new HashSet<string>(StringComparer.Ordinal);
                        loadCasesByElement.Add(elementNumber, loadCases);
                    }

                    loadCases.Add(loadCase);
                }
            }
        }

        // Assignment replaces any text an earlier file wrote for the same element in this
        // destination, for example from the bar file of the same kind when the number was in both
        // target sets.
        foreach (KeyValuePair<int, List<string>> row in rowsByElement)
            destination[row.Key] = string.Join(" | ", row.Value);

        if (loadCasesDestination != null)
        {
            foreach (KeyValuePair<int, HashSet<string>> row in loadCasesByElement)
            {
                // Integer names sort numerically and the rest follow in ordinal order, so "10",
                // "2", "A" become "2, 10, A".
                loadCasesDestination[row.Key] = string.Join(", ",
                    row.Value.OrderBy(GetIntegerSortValue)
                        .ThenBy(value => value, StringComparer.Ordinal));
            }
        }
    }

    /// <summary>
    /// Parses error text of the form "name=code|name=code". Each item is split at its last '='.
    /// Items with no '=' before the name, or with a non-integer code, are ignored. Every parsed
    /// column is returned as unavailable whatever its code, and codes other than 200 also add a
    /// warning. For example, "Ax=200|Ry=500" marks both columns and warns only about Ry.
    /// </summary>
    private static HashSet<string> ReadUnavailableColumns(string errorText, int elementNumber, Action<string> addWarning)
    {
        HashSet<string> unavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(errorText))
            return unavailable;

        string[] items = errorText.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string item in items)
        {
            int separator = item.LastIndexOf('=');
            if (separator <= 0)
                continue;

            string column = NormalizeHeader(item.Substring(0, separator));
            int code;
            if (!int.TryParse(item.Substring(separator + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                continue;

            unavailable.Add(column);
            if (code != 200)
            {
                addWarning(
                    "Element " + elementNumber.ToString(CultureInfo.InvariantCulture)
                    + ": " + column + " returned error "
                    + code.ToString(CultureInfo.InvariantCulture) + " in export file.");
            }
        }

        return unavailable;
    }

    /// <summary>
    /// Bar headers must read "Сечение &lt;n&gt; &lt;kind&gt; &lt;component&gt;" and give
    /// "Section.n.Kind.Component"; plate headers read "&lt;kind&gt; &lt;component&gt;" and give
    /// "Kind.Component". For example, "Сечение 2 Полное AS1" becomes "Section.2.Total.AS1" and
    /// "Прочность %X" becomes "Strength.PERCX". Component words after the kind are rejoined with
    /// single spaces before matching.
    /// </summary>
    private static bool TryGetReinforcementStorageKey(string columnName, bool bars, out string storageKey)
    {
        storageKey = null;
        string[] parts = columnName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int position;
        string sectionPrefix;
        if (bars)
        {
            if (parts.Length < 4
                || !string.Equals(parts[0], "Сечение", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int section;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out section))
                return false;
            position = 2;
            sectionPrefix = "Section."
                + section.ToString(CultureInfo.InvariantCulture) + ".";
        }
        else
        {
            if (parts.Length < 2)
                return false;

            position = 0;
            sectionPrefix = string.Empty;
        }

        string kind = GetDataKind(parts[position]);
        if (kind == null || position + 1 >= parts.Length)
            return false;

        string component = NormalizeReinforcementComponent(string.Join(" ", parts.Skip(position + 1)));
        if (component == null)
            return false;

        storageKey = sectionPrefix + kind + "." + component;
        return true;
    }

    /// <summary>
    /// Only these two Russian words are accepted as the data kind; anything else makes the header
    /// unusable.
    /// </summary>
    private static string GetDataKind(string value)
    {
        if (string.Equals(value, "Полное", StringComparison.OrdinalIgnoreCase))
            return "Total";
        if (string.Equals(value, "Прочность", StringComparison.OrdinalIgnoreCase))
            return "Strength";
        return null;
    }

    /// <summary>
    /// Matching happens after trimming and invariant upper-casing, so "as1" or "кратк." are
    /// accepted; an unlisted component returns null and the column is ignored.
    /// </summary>
    private static string NormalizeReinforcementComponent(string value)
    {
        switch ((value ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "%X": return "PERCX";
            case "%Y": return "PERCY";
            case "%XY": return "PERCXY";
            case "КРАТК.": return "CrackSHORT";
            case "ДЛИТ.": return "CrackLONG";
            case "AS1": return "AS1";
            case "AS2": return "AS2";
            case "AS3": return "AS3";
            case "AS4": return "AS4";
            case "ASW1": return "ASW1";
            case "ASW2": return "ASW2";
            case "AU1": return "AU1";
            case "AU2": return "AU2";
            case "AU3": return "AU3";
            case "AU4": return "AU4";
            case "PERC": return "PERC";
            default: return null;
        }
    }

    /// <summary>
    /// keys[i] maps to LiraResultParameterNames.PlateReinforcementValues[i]. Both arrays must keep
    /// the same order, so "Strength.AS2", at index 3, gives "Lira.AS2.Прочность". Plate storage
    /// keys carry no section prefix, so they match these entries directly.
    /// </summary>
    private static string GetPlateParameterName(string storageKey)
    {
        string[] keys =
        {
            "Total.AS1", "Strength.AS1",
            "Total.AS2", "Strength.AS2",
            "Total.AS3", "Strength.AS3",
            "Total.AS4", "Strength.AS4",
            "Total.ASW1", "Strength.ASW1",
            "Total.ASW2", "Strength.ASW2"
        };
        for (int index = 0; index < keys.Length; index++)
        {
            if (string.Equals(storageKey, keys[index], StringComparison.OrdinalIgnoreCase))
                return LiraResultParameterNames.PlateReinforcementValues[index];
        }

        return null;
    }

    /// <summary>
    /// Warnings for the two reinforcement kinds go to the reinforcement result; all other kinds
    /// warn in the analysis result.
    /// </summary>
    private static void AddMissingFileWarning(LiraFolderResultsReadResult result, ResultFileKind kind)
    {
        string message = "В папке не найден файл результатов " + GetResultFileDescription(kind) + ".";
        if (kind == ResultFileKind.BarReinforcement || kind == ResultFileKind.PlateReinforcement)
            result.Reinforcement.AddWarning(message);
        else
            result.Analysis.AddWarning(message);
    }

    /// <summary>
    /// Picks the file with the latest UTC write time; ties go to the file name that sorts last
    /// case-insensitively, so "9.1_b.csv" beats "9.1_a.csv" written at the same moment. Returns
    /// null when no name has the prefix.
    /// </summary>
    private static string FindLatestFile(IEnumerable<string> files, ResultFileKind kind)
    {
        string prefix = GetResultFilePrefix(kind);
        return files
            .Where(path => Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
            .ThenByDescending(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first kind in enum order whose prefix starts the file name; None is skipped
    /// because its empty prefix would match every name.
    /// </summary>
    private static ResultFileKind GetResultFileKind(string path)
    {
        string fileName = Path.GetFileName(path);
        foreach (ResultFileKind kind in Enum.GetValues(typeof(ResultFileKind)))
        {
            if (kind != ResultFileKind.None && fileName.StartsWith(GetResultFilePrefix(kind), StringComparison.OrdinalIgnoreCase))
                return kind;
        }

        return ResultFileKind.None;
    }

    private static string GetResultFilePrefix(ResultFileKind kind)
    {
        switch (kind)
        {
            case ResultFileKind.BarSections: return "3.1_";
            case ResultFileKind.PlateSections: return "3.2_";
            case ResultFileKind.BarReinforcement: return "9.1_";
            case ResultFileKind.PlateReinforcement: return "9.2_";
            case ResultFileKind.BarForces: return "10.1_";
            case ResultFileKind.PlateForces: return "10.2_";
            case ResultFileKind.BarForceExtrema: return "11.1_";
            case ResultFileKind.PlateForceExtrema: return "11.2_";
            case ResultFileKind.BarRsu: return "12.1_";
            case ResultFileKind.PlateRsu: return "12.2_";
            case ResultFileKind.BarRsuExtrema: return "13.1_";
            case ResultFileKind.PlateRsuExtrema: return "13.2_";
            case ResultFileKind.BarRsn: return "14.1_";
            case ResultFileKind.PlateRsn: return "14.2_";
            case ResultFileKind.BarRsnExtrema: return "15.1_";
            case ResultFileKind.PlateRsnExtrema: return "15.2_";
            // Callers exclude None, since StartsWith with an empty prefix is true for any file
            // name.
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Used only in the missing-file warning; the patterns are shown to the user and are not used
    /// for matching.
    /// </summary>
    private static string GetResultFileDescription(ResultFileKind kind)
    {
        switch (kind)
        {
            case ResultFileKind.BarSections: return "3.1_*_Стержни_Сечение_*";
            case ResultFileKind.PlateSections: return "3.2_*_Пластины_Сечение_*";
            case ResultFileKind.BarReinforcement: return "9.1_*_Стержни_Арматура_*";
            case ResultFileKind.PlateReinforcement: return "9.2_*_Пластины_Арматура_*";
            case ResultFileKind.BarForces: return "10.1_*_Стержни_Усилия_*";
            case ResultFileKind.PlateForces: return "10.2_*_Пластины_Усилия_*";
            case ResultFileKind.BarForceExtrema: return "11.1_*_Стержни_Усилия max-min_*";
            case ResultFileKind.PlateForceExtrema: return "11.2_*_Пластины_Усилия max-min_*";
            case ResultFileKind.BarRsu: return "12.1_*_Стержни_РСУ_*";
            case ResultFileKind.PlateRsu: return "12.2_*_Пластины_РСУ_*";
            case ResultFileKind.BarRsuExtrema: return "13.1_*_Стержни_РСУ max-min_*";
            case ResultFileKind.PlateRsuExtrema: return "13.2_*_Пластины_РСУ max-min_*";
            case ResultFileKind.BarRsn: return "14.1_*_Стержни_РСН_*";
            case ResultFileKind.PlateRsn: return "14.2_*_Пластины_РСН_*";
            case ResultFileKind.BarRsnExtrema: return "15.1_*_Стержни_РСН max-min_*";
            case ResultFileKind.PlateRsnExtrema: return "15.2_*_Пластины_РСН max-min_*";
            default: return kind.ToString();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException naming the file when the header lacks the column, which
    /// aborts the whole Read call.
    /// </summary>
    private static int RequireColumn(TabularData table, string filePath, string name)
    {
        int column = FindColumn(table, name);
        if (column < 0)
        {
            throw new InvalidOperationException(
                Path.GetFileName(filePath) + ": отсутствует столбец «" + name + "». ");
        }

        return column;
    }

    /// <summary>
    /// Returns the first header that matches, or -1 when none does.
    /// </summary>
    private static int FindColumn(TabularData table, string name)
    {
        for (int column = 0; column < table.Header.Count; column++)
        {
            if (string.Equals(NormalizeHeader(table.Header[column]), name, StringComparison.OrdinalIgnoreCase))
                return column;
        }

        return -1;
    }

    private static string NormalizeHeader(string value)
    {
        return (value ?? string.Empty).Trim().TrimStart('\uFEFF');
    }

    /// <summary>
    /// Negative or out-of-range indexes give empty text. This is how optional columns at -1 and
    /// rows shorter than the header are handled.
    /// </summary>
    private static string GetCell(IReadOnlyList<string> row, int column)
    {
        if (column < 0 || column >= row.Count)
            return string.Empty;
        return row[column] ?? string.Empty;
    }

    /// <summary>
    /// Tries an integer first; otherwise accepts a decimal only if it lies within 0.000001 of a
    /// whole number. So "12.0" or "12,0" give 12, while "12.5", zero and negatives are rejected.
    /// </summary>
    private static bool TryReadPositiveInt(string value, out int result)
    {
        result = 0;
        int integer;
        if (int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
        {
            result = integer;
            return result > 0;
        }

        double number;
        if (TryReadDouble(value, out number))
        {
            result = (int)Math.Round(number);
            return result > 0 && Math.Abs(number - result) < 0.000001;
        }

        return false;
    }

    /// <summary>
    /// Tries invariant culture, then ru-RU, then invariant again with commas replaced by dots. For
    /// example, "1,5" fails the invariant parse because Float allows no group separator, and then
    /// succeeds as 1.5 under ru-RU.
    /// </summary>
    private static bool TryReadDouble(string value, out double result)
    {
        string normalized = (value ?? string.Empty).Trim();
        if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            || double.TryParse(normalized, NumberStyles.Float, CultureInfo.GetCultureInfo("ru-RU"), out result))
        {
            return true;
        }

        return double.TryParse(normalized.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Only numeric text is changed, and only by turning commas into dots, so "0,25" becomes
    /// "0.25"; the number is not reformatted, and non-numeric text is returned trimmed.
    /// </summary>
    private static string NormalizeValue(string value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        double number;
        return TryReadDouble(trimmed, out number)
            ? trimmed.Replace(',', '.')
            : trimmed;
    }

    /// <summary>
    /// Names that are not integers get int.MaxValue, so they sort after all numeric load cases.
    /// </summary>
    private static int GetIntegerSortValue(string value)
    {
        int result;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
            ? result
            : int.MaxValue;
    }

    private static bool IsSupportedTableFile(string path)
    {
        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always returns a new set; a null argument counts as empty.
    /// </summary>
    private static HashSet<int> Union(ISet<int> first, ISet<int> second)
    {
        HashSet<int> result = first == null
            ? new HashSet<int>()
            : new HashSet<int>(first);
        if (second != null)
            result.UnionWith(second);
        return result;
    }
}

/// <summary>
/// Collects reinforcement results, analysis results and the distinct source file paths in the order
/// they were first added.
/// </summary>
internal sealed class LiraFolderResultsReadResult
{
    private readonly List<string> _sourceFiles = new List<string>();

    public LiraReinforcementReadResult Reinforcement { get; } = LiraReinforcementReadResult.Empty();
    public LiraDirectShapeResultData Analysis { get; } = new LiraDirectShapeResultData();
    public IReadOnlyList<string> SourceFiles => _sourceFiles;

    public void AddSourceFile(string path)
    {
        // Paths are compared case-insensitively, so the same file chosen for two kinds is listed
        // once.
        if (!_sourceFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            _sourceFiles.Add(path);
    }
}
