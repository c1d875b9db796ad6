/*
 * Reads LIRA vibration analysis results and turns them into string tables for export. Periods and
 * mode shapes come from the results COM server returned by LiraComApi.CreateResultsAccess. Damping
 * coefficients, direction cosines, inertial forces and mass weight distributions come from LIRA's
 * saved standard-table CSV files, searched for in the model's ".DOCS" folders. Each public method
 * returns a LiraTabularExportData with fixed column headers, one string array per row, and
 * warnings when data is incomplete. COM objects are released either by a ComScope when its using
 * block ends or at once by the collection readers that take them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CreateDirectShapes
{
    internal static class LiraVibrationResultsReader
    {
        /// <summary>
        /// Assigned to the request's Deformation property in ReadModeShapes, so the server returns
        /// dynamic mode shapes instead of static displacements.
        /// </summary>
        private const int DynamicModeShape = 1;
        /// <summary>
        /// Table type codes are matched against CSV file names in FindResultCsvFiles; for example,
        /// 9 selects files whose name contains ".9_1".
        /// </summary>
        private const int VibrationPeriodsTableType = 9;
        private const int InertialForcesTableType = 11;
        private const int MassWeightDistributionTableType = 17;

        /// <summary>
        /// The order of this array sets both the order of the mode-shape columns after ЗАГР and
        /// УЗЕЛ and the order in which the six components are queried. Each Code is sent as a
        /// direction number in the request, each Name is the column header and the label used in
        /// error warnings, and each ApiMethod picks the getter in GetModeShapeValue.
        /// </summary>
        private static readonly VibrationComponent[] Components =
        {
            new VibrationComponent(1, "X", "GetNodeX"),
            new VibrationComponent(2, "Y", "GetNodeY"),
            new VibrationComponent(3, "Z", "GetNodeZ"),
            new VibrationComponent(4, "UX", "GetNodeUX"),
            new VibrationComponent(5, "UY", "GetNodeUY"),
            new VibrationComponent(6, "UZ", "GetNodeUZ")
        };

        /// <summary>
        /// Builds one row per load case and mode. The numeric columns come from the COM periods
        /// object, and the last four columns come from a saved CSV table when it has a row for the
        /// same load case and mode with a matching period. Rows without such a match keep those
        /// four cells empty, and the result carries a warning.
        /// </summary>
        public static LiraTabularExportData ReadPeriods(string modelPath)
        {
            LiraTabularExportData result = new(new[]
            {
                "ЗАГР",
                "N п/п",
                "Собств. знач.",
                "Рад/с.",
                "Гц.",
                "Периоды",
                "R - Коэф. распр.",
                "R - Масса",
                "R - Сумма масс",
                "Коэф.диссип.",
                "CosX",
                "CosY",
                "CosZ"
            });
            // Supplements are read from disk before any COM object is created, so file problems
            // never leave COM objects open; unreadable files are skipped and simply produce fewer
            // matches.
            Dictionary<PeriodKey, PeriodSupplement> supplements = ReadPeriodSupplements(modelPath);
            int supplementedRows = 0;

            using (ComScope scope = new())
            {
                object appServerObject = scope.Track(LiraComApi.CreateResultsAccess());
                dynamic appServer = appServerObject;
                // Every object that this method itself must release is passed through scope.Track,
                // so all of them are released in reverse order when the using block ends, even if
                // an exception is thrown.
                object responseObject = scope.Track(appServer.CreateNewRequest(8));
                dynamic response = responseObject;
                response.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
                object periodsObjectHandle = scope.Track(appServer.PeriodsOfVibrations(responseObject));
                dynamic periodsObject = periodsObjectHandle;
                dynamic loadCases = periodsObject.LoadCaseNumbers;

                foreach (long loadCaseLong in ReadLongs(loadCases))
                {
                    int loadCase = unchecked((int)loadCaseLong);
                    // Each Get* call returns a COM collection that ReadDoubles releases
                    // immediately after copying it into a list. The seven lists are then indexed
                    // together by mode position.
                    List<double> periods = ReadDoubles(periodsObject.GetPeriods(loadCase));
                    List<double> frequenciesHz = ReadDoubles(periodsObject.GetFrequenciesHz(loadCase));
                    List<double> angularFrequencies = ReadDoubles(periodsObject.GetFrequenciesRadPerSec(loadCase));
                    List<double> eigenvalues = ReadDoubles(periodsObject.GetEigenvalues(loadCase));
                    List<double> participationFactors = ReadDoubles(periodsObject.GetParticipFactors(loadCase));
                    List<double> modalMasses = ReadDoubles(periodsObject.GetModalMasses(loadCase));
                    List<double> accumulatedMasses = ReadDoubles(periodsObject.GetAccumulatedModalMasses(loadCase));

                    // The periods list sets the row count; if another list is shorter, FormatValue
                    // writes an empty cell for the missing position instead of throwing.
                    for (int modeIndex = 0; modeIndex < periods.Count; modeIndex++)
                    {
                        int mode = modeIndex + 1;
                        // A supplement is attached only if the key exists and the stored period
                        // agrees with the computed one within PeriodsMatch tolerance. This keeps a
                        // table saved from an earlier calculation from lending its cosines to
                        // changed results.
                        PeriodSupplement? supplement = supplements.TryGetValue(new PeriodKey(loadCase, mode), out PeriodSupplement found) &&
                                                       PeriodsMatch(periods[modeIndex], found.Period)
                            ? found
                            : null;
                        if (supplement != null) supplementedRows++;
                        result.Rows.Add(new[]
                        {
                            FormatInt(loadCase),
                            FormatInt(mode),
                            FormatValue(eigenvalues, modeIndex),
                            FormatValue(angularFrequencies, modeIndex),
                            FormatValue(frequenciesHz, modeIndex),
                            FormatValue(periods, modeIndex),
                            FormatValue(participationFactors, modeIndex),
                            FormatValue(modalMasses, modeIndex),
                            FormatValue(accumulatedMasses, modeIndex),
                            supplement?.DissipationCoefficient ?? string.Empty,
                            supplement?.CosX ?? string.Empty,
                            supplement?.CosY ?? string.Empty,
                            supplement?.CosZ ?? string.Empty
                        });
                    }
                }
            }

            // The warning appears only when at least one row exists and at least one row lacks a
            // supplement; an empty result gets no warning.
            if (result.Rows.Count > 0 && supplementedRows < result.Rows.Count)
            {
                result.Warnings.Add(
                    "Коэффициент диссипации и CosX/CosY/CosZ доступны только в сохраненной стандартной таблице периодов ЛИРА. " +
                    "Для части форм совпадающая таблица в рабочем каталоге ЛИРА не найдена.");
            }

            return result;
        }

        /// <summary>
        /// Immutable description of one displacement component, tying together the request
        /// direction code, the output column name and the getter to call.
        /// </summary>
        private sealed class VibrationComponent
        {
            public VibrationComponent(int code, string name, string apiMethod)
            {
                Code = code;
                Name = name;
                ApiMethod = apiMethod;
            }

            public int Code { get; }
            public string Name { get; }
            public string ApiMethod { get; }
        }

        /// <summary>
        /// Dictionary key for supplements. Two keys are equal when both load case and mode are
        /// equal; the hash mixes them, so (2, 3) gives 2*397 = 794, and 794 XOR 3 = 793.
        /// </summary>
        private readonly struct PeriodKey : IEquatable<PeriodKey>
        {
            public PeriodKey(int loadCase, int mode)
            {
                LoadCase = loadCase;
                Mode = mode;
            }

            public int LoadCase { get; }
            public int Mode { get; }

            public bool Equals(PeriodKey other)
            {
                return LoadCase == other.LoadCase && Mode == other.Mode;
            }

            public override bool Equals(object? obj)
            {
                return obj is PeriodKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return LoadCase * 397 ^ Mode;
                }
            }
        }

        /// <summary>
        /// Values taken from one row of a saved periods table. The period is kept as a number for
        /// the tolerance check, while the other four values stay as normalized text and are copied
        /// into the output unchanged.
        /// </summary>
        private sealed class PeriodSupplement
        {
            public PeriodSupplement(
                double period,
                string dissipationCoefficient,
                string cosX,
                string cosY,
                string cosZ)
            {
                Period = period;
                DissipationCoefficient = dissipationCoefficient;
                CosX = cosX;
                CosY = cosY;
                CosZ = cosZ;
            }

            public double Period { get; }
            public string DissipationCoefficient { get; }
            public string CosX { get; }
            public string CosY { get; }
            public string CosZ { get; }
        }

        /// <summary>
        /// Files are visited newest first by last write time. Because the per-file reader never
        /// overwrites an existing key, the newest file that holds a given load case and mode
        /// supplies its values. A file that throws an IO or access exception is skipped, and the
        /// search goes on with the next one.
        /// </summary>
        private static Dictionary<PeriodKey, PeriodSupplement> ReadPeriodSupplements(string modelPath)
        {
            Dictionary<PeriodKey, PeriodSupplement> result = new();
            foreach (string path in FindPeriodCsvFiles(modelPath).OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    ReadPeriodSupplements(path, result);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Locates columns by header name and falls back to fixed positions when a name is absent.
        /// If any column is still unresolved, meaning the header is too short for its fallback, the
        /// whole file is ignored.
        /// </summary>
        private static void ReadPeriodSupplements(
            string path,
            IDictionary<PeriodKey, PeriodSupplement> result)
        {
            string[] lines = ReadLiraCsvLines(path);
            if (lines.Length == 0) return;

            List<string> header = ParseCsvLine(lines[0]);
            int loadCaseIndex = FindColumn(header, "ЗАГР", 2);
            int modeIndex = FindColumn(header, "N п/п", 3);
            int periodIndex = FindColumn(header, "Периоды", 7);
            int dissipationIndex = FindColumn(header, "Коэф.диссип.", 17);
            int cosXIndex = FindColumn(header, "CosX", 18);
            int cosYIndex = FindColumn(header, "CosY", 19);
            int cosZIndex = FindColumn(header, "CosZ", 20);
            // The largest column index; a data row is used only if it has more cells than this, so
            // every indexed cell exists.
            int minimalCount = new[]
            {
                loadCaseIndex,
                modeIndex,
                periodIndex,
                dissipationIndex,
                cosXIndex,
                cosYIndex,
                cosZIndex
            }.Max();

            if (loadCaseIndex < 0 || modeIndex < 0 || periodIndex < 0 ||
                dissipationIndex < 0 || cosXIndex < 0 || cosYIndex < 0 || cosZIndex < 0)
            {
                return;
            }

            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                List<string> cells = ParseCsvLine(lines[lineIndex]);
                // Rows that are too short, or whose load case, mode or period does not parse, are
                // skipped silently. Such rows include blank lines, which parse as a single empty
                // cell.
                if (cells.Count <= minimalCount ||
                    !TryParseInt(cells[loadCaseIndex], out int loadCase) ||
                    !TryParseInt(cells[modeIndex], out int mode) ||
                    !TryParseDouble(cells[periodIndex], out double period)) continue;

                PeriodKey key = new(loadCase, mode);
                // Within one file the first row for a key wins, and across files the newer file
                // was read first, so later duplicates never replace it.
                if (result.ContainsKey(key)) continue;

                result.Add(key, new PeriodSupplement(
                    period,
                    NormalizeSupplementValue(cells[dissipationIndex]),
                    NormalizeSupplementValue(cells[cosXIndex]),
                    NormalizeSupplementValue(cells[cosYIndex]),
                    NormalizeSupplementValue(cells[cosZIndex])));
            }
        }

        private static IEnumerable<string> FindPeriodCsvFiles(string modelPath)
        {
            return FindResultCsvFiles(modelPath, VibrationPeriodsTableType);
        }

        /// <summary>
        /// Collects candidate ".DOCS" directories, named after the model file without its extension
        /// (Frame.lir gives Frame.DOCS). Candidates are the model's own folder, its "Work"
        /// subfolder, the Work and Result directories from the registry, and every folder named
        /// "Work" anywhere under the common-documents "LIRA SAPR" folder. Case-insensitive sets
        /// remove duplicate paths. The method is a lazy iterator, so no directory is searched until
        /// the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> FindResultCsvFiles(string modelPath, int tableType)
        {
            string documentDirectoryName = Path.GetFileNameWithoutExtension(modelPath) + ".DOCS";
            HashSet<string> liraWorkDirectories = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> docsDirectories = new(StringComparer.OrdinalIgnoreCase);

            string? modelDirectory = Path.GetDirectoryName(Path.GetFullPath(modelPath));
            AddDirectoryIfExists(docsDirectories, Path.Combine(modelDirectory, documentDirectoryName));
            AddDirectoryIfExists(docsDirectories, Path.Combine(modelDirectory, "Work", documentDirectoryName));

            foreach (string configuredDirectory in ReadConfiguredLiraWorkDirectories())
            {
                AddDirectoryIfExists(liraWorkDirectories, configuredDirectory);
            }

            string commonLiraDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                "LIRA SAPR");
            if (Directory.Exists(commonLiraDirectory))
            {
                foreach (string directory in Directory.EnumerateDirectories(
                    commonLiraDirectory,
                    "Work",
                    SearchOption.AllDirectories))
                {
                    liraWorkDirectories.Add(directory);
                }
            }

            foreach (string workDirectory in liraWorkDirectories)
            {
                AddDirectoryIfExists(docsDirectories, Path.Combine(workDirectory, documentDirectoryName));
            }

            foreach (string directory in docsDirectories)
            {
                foreach (string path in Directory.EnumerateFiles(
                    directory,
                    "tbl*.csv",
                    SearchOption.AllDirectories))
                {
                    string fileName = Path.GetFileName(path);
                    // The file name must contain "." plus the table type plus "_1", must end in
                    // ".csv", and must not end in ".full.csv". For table type 11, the suffix is
                    // ".11_1".
                    string suffix = "." + tableType.ToString(CultureInfo.InvariantCulture) + "_1";
                    if (fileName.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) &&
                        !fileName.EndsWith(".full.csv", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return path;
                    }
                }
            }
        }

        /// <summary>
        /// Reads WorkDirectory and ResultDirectory from the Directories subkey of each version key
        /// under the current user's LIRA SAPR branch. Any exception, including a missing or
        /// unreadable key, ends the scan and returns whatever was gathered up to that point.
        /// </summary>
        private static IEnumerable<string> ReadConfiguredLiraWorkDirectories()
        {
            List<string> result = new();
            try
            {
                using RegistryKey? liraRoot = Registry.CurrentUser.OpenSubKey(@"Software\LIRA SAPR");
                if (liraRoot == null) return result;

                foreach (string versionName in liraRoot.GetSubKeyNames())
                {
                    using RegistryKey? directoriesKey = liraRoot.OpenSubKey(versionName + @"\Directories");
                    if (directoriesKey == null) continue;

                    AddRegistryDirectory(result, directoriesKey, "WorkDirectory");
                    AddRegistryDirectory(result, directoriesKey, "ResultDirectory");
                }
            }
            catch
            {
                // A missing or restricted registry branch is not fatal for the export.
            }
            return result;
        }

        /// <summary>
        /// Adds a path only when the registry value is a non-blank string naming an existing
        /// directory, stored in full-path form so the caller's set can match it against other
        /// spellings.
        /// </summary>
        private static void AddRegistryDirectory(
            ICollection<string> directories,
            RegistryKey key,
            string valueName)
        {
            if (key.GetValue(valueName) is string directory &&
                !string.IsNullOrWhiteSpace(directory) &&
                Directory.Exists(directory))
            {
                directories.Add(Path.GetFullPath(directory));
            }
        }

        private static void AddDirectoryIfExists(ISet<string> directories, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                directories.Add(Path.GetFullPath(path));
            }
        }

        /// <summary>
        /// Reads the whole file into memory through a stream that lets other processes keep writing
        /// to or deleting it, so a table still held open by LIRA can be read. If the file shrinks
        /// during the read, the loop stops at end of stream and the buffer is cut to the bytes
        /// actually read.
        /// </summary>
        private static string[] ReadLiraCsvLines(string path)
        {
            byte[] bytes;
            using (FileStream stream = new(
                       path,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) break;
                    offset += read;
                }
                if (offset < bytes.Length) Array.Resize(ref bytes, offset);
            }

            string text;
            try
            {
                // The throwing UTF-8 decoder makes any invalid byte sequence raise
                // DecoderFallbackException, and that switches decoding to the legacy code page
                // below.
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                // Older LIRA CSV exports can use the Windows ANSI code page.
                text = CodePagesEncodingProvider.Instance.GetEncoding(1251).GetString(bytes);
            }
            // Trailing NUL and newline characters are removed first so the text does not end in an
            // empty line. "\r\n" is listed first so that a Windows line break counts as one
            // separator, not two.
            return text.TrimEnd('\0', '\r', '\n').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Splits one line on semicolons that are outside double quotes and trims each cell. Inside
        /// quotes, a doubled quote stands for one literal quote: the line a;"b;c";"d""e" gives a,
        /// b;c and d"e. An empty line gives one empty cell, never zero cells.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> result = new();
            StringBuilder current = new();
            bool inQuotes = false;

            for (int i = 0; i < (line ?? string.Empty).Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == ';' && !inQuotes)
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
            result.Add(current.ToString().Trim());
            return result;
        }

        /// <summary>
        /// Header matching is exact apart from letter case. When no header matches, the fallback
        /// index is used if it is less than the column count; otherwise the result is -1. A
        /// fallback of -1 therefore always yields -1.
        /// </summary>
        private static int FindColumn(IReadOnlyList<string> columns, string name, int fallbackIndex)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }

            return fallbackIndex < columns.Count ? fallbackIndex : -1;
        }

        private static bool TryParseInt(string value, out int result)
        {
            return int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Comma decimal separators are turned into dots before invariant parsing, so "0,25" reads
        /// as 0.25.
        /// </summary>
        private static bool TryParseDouble(string value, out double result)
        {
            return double.TryParse(
                (value ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// A lone dash becomes an empty cell, and a decimal comma becomes a dot, so "0,05" is
        /// written as "0.05". The same normalization is applied to node-table cells.
        /// </summary>
        private static string NormalizeSupplementValue(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            return trimmed == "-" ? string.Empty : trimmed.Replace(',', '.');
        }

        /// <summary>
        /// Tolerance is relative, 1e-5 of the computed period, with a floor of 1e-6. For 0.5 s the
        /// tolerance is 5e-6, so 0.500004 matches and 0.50001 does not; for 0.05 s the floor of
        /// 1e-6 applies.
        /// </summary>
        private static bool PeriodsMatch(double resultPeriod, double tablePeriod)
        {
            double tolerance = Math.Max(1e-6, Math.Abs(resultPeriod) * 1e-5);
            return Math.Abs(resultPeriod - tablePeriod) <= tolerance;
        }

        /// <summary>
        /// Both node tables share ReadNodeResultTable and differ only in table type, name and the
        /// unit labels in the output headers.
        /// </summary>
        public static LiraTabularExportData ReadInertialForces(string modelPath, ISet<int> selectedNodeNumbers)
        {
            return ReadNodeResultTable(
                modelPath,
                selectedNodeNumbers,
                InertialForcesTableType,
                "Инерционные силы",
                new[]
                {
                    "ЗАГР",
                    "УЗЕЛ",
                    "X, т",
                    "Y, т",
                    "Z, т",
                    "UX, т*м",
                    "UY, т*м",
                    "UZ, т*м"
                });
        }

        public static LiraTabularExportData ReadMassWeightDistribution(
            string modelPath,
            ISet<int> selectedNodeNumbers)
        {
            return ReadNodeResultTable(
                modelPath,
                selectedNodeNumbers,
                MassWeightDistributionTableType,
                "Распределения весов масс",
                new[]
                {
                    "ЗАГР",
                    "УЗЕЛ",
                    "X, т",
                    "Y, т",
                    "Z, т",
                    "UX, т",
                    "UY, т",
                    "UZ, т"
                });
        }

        /// <summary>
        /// An empty or null selection returns a header-only result with no warning. Otherwise files
        /// are tried newest first, and the first file whose header has every required column
        /// supplies all rows and ends the search, even if none of its nodes are selected. The
        /// warning is added only when no file qualifies.
        /// </summary>
        private static LiraTabularExportData ReadNodeResultTable(
            string modelPath,
            ISet<int> selectedNodeNumbers,
            int tableType,
            string tableName,
            IReadOnlyList<string> columns)
        {
            LiraTabularExportData result = new(columns);
            if (selectedNodeNumbers == null || selectedNodeNumbers.Count == 0) return result;

            foreach (string path in FindResultCsvFiles(modelPath, tableType)
                         .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    if (TryReadNodeResultRows(path, selectedNodeNumbers, result)) return result;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            result.Warnings.Add(
                "Не найдена стандартная таблица ЛИРЫ «" + tableName + "» для выбранной схемы. " +
                "Сформируйте эту таблицу в ЛИРЕ после расчета схемы.");
            return result;
        }

        /// <summary>
        /// Unlike the periods reader, columns here must be found by name, with no positional
        /// fallback. Output cells always follow the fixed order of the indexes array, whatever the
        /// column order in the file. Rows are kept when the УЗЕЛ cell parses as an integer in the
        /// selection.
        /// </summary>
        private static bool TryReadNodeResultRows(
            string path,
            ISet<int> selectedNodeNumbers,
            LiraTabularExportData result)
        {
            string[] lines = ReadLiraCsvLines(path);
            if (lines.Length == 0) return false;

            List<string> header = ParseCsvLine(lines[0]);
            int[] indexes =
            {
                FindColumn(header, "ЗАГР", -1),
                FindColumn(header, "УЗЕЛ", -1),
                FindColumn(header, "X", -1),
                FindColumn(header, "Y", -1),
                FindColumn(header, "Z", -1),
                FindColumn(header, "UX", -1),
                FindColumn(header, "UY", -1),
                FindColumn(header, "UZ", -1)
            };
            if (indexes.Any(index => index < 0)) return false;

            int minimalCount = indexes.Max();
            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                List<string> cells = ParseCsvLine(lines[lineIndex]);
                if (cells.Count <= minimalCount ||
                    !TryParseInt(cells[indexes[1]], out int nodeNumber) ||
                    !selectedNodeNumbers.Contains(nodeNumber)) continue;

                result.Rows.Add(indexes.Select(index => NormalizeSupplementValue(cells[index])).ToArray());
            }
            return true;
        }

        /// <summary>
        /// Asks the COM server for dynamic mode shapes of the selected nodes in all six directions,
        /// then writes one row per load case, mode and node. Nodes the server does not report are
        /// left out instead of getting empty rows, and the server's load case and mode counts
        /// determine the row set.
        /// </summary>
        public static LiraTabularExportData ReadModeShapes(
            string modelPath,
            ISet<int> selectedNodeNumbers)
        {
            List<string> columns = new() { "ЗАГР", "УЗЕЛ" };
            columns.AddRange(Components.Select(component => component.Name));
            LiraTabularExportData result = new(columns);

            if (selectedNodeNumbers == null || selectedNodeNumbers.Count == 0)
            {
                return result;
            }

            using (ComScope scope = new())
            {
                object appServerObject = scope.Track(LiraComApi.CreateResultsAccess());
                dynamic appServer = appServerObject;
                object responseObject = scope.Track(appServer.CreateNewRequest(1));
                dynamic response = responseObject;
                response.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
                response.Deformation = DynamicModeShape;

                dynamic nodes = response.Nodes;
                // FillArray takes the server's array objects as space-separated, sorted number
                // lists and releases each array afterwards. For example, nodes {12, 3, 7} are sent
                // as "3 7 12" and the directions as "1 2 3 4 5 6".
                FillArray(nodes, ToLiraNumberList(selectedNodeNumbers));
                dynamic directions = response.Directions;
                FillArray(directions, ToLiraNumberList(Components.Select(component => component.Code)));

                dynamic deformation = scope.Track(appServer.LoadCaseDisplacements(responseObject));
                // The raw collections from these properties are released inside ReadLongs. The
                // load case collection is instead tracked by ReadComItems, which also tracks each
                // of its items.
                object nodeNumbers = deformation.NodeNumbers;
                // A selected project object must not be exported as an unrelated empty calculation row.
                List<int> availableNodes = ReadLongs(nodeNumbers)
                    .Where(selectedNodeNumbers.Contains)
                    .Distinct()
                    .OrderBy(number => number)
                    .ToList();
                object availableDirections = deformation.Directions;
                // An empty direction set means every component is queried. Otherwise a component
                // the server did not report gets an empty cell and no getter call.
                HashSet<int> availableDirectionCodes = new(ReadLongs(availableDirections));
                object loadCases = deformation.LoadCases;

                foreach (object loadCaseObject in ReadComItems(loadCases, scope))
                {
                    dynamic loadCaseItem = loadCaseObject;
                    int loadCase = Convert.ToInt32(loadCaseItem.Number, CultureInfo.InvariantCulture);
                    int modeCount = Convert.ToInt32(loadCaseItem.DynamicModeShapeCount, CultureInfo.InvariantCulture);
                    if (modeCount <= 0) continue;

                    for (int mode = 1; mode <= modeCount; mode++)
                    {
                        foreach (int node in availableNodes)
                        {
                            // The first cell joins load case and mode, so load case 2, mode 3
                            // becomes "2 - 3". Component failures for the row are gathered into a
                            // single warning like "ЗАГР 2 - 3, узел 7: UX=…|UY=…".
                            List<string> row = new() { FormatInt(loadCase) + " - " + FormatInt(mode), FormatInt(node) };
                            List<string> errors = new();
                            foreach (VibrationComponent component in Components)
                            {
                                row.Add(
                                    availableDirectionCodes.Count == 0 || availableDirectionCodes.Contains(component.Code)
                                        ? GetModeShapeValue(deformation, component, node, loadCase, mode, errors)
                                        : string.Empty);
                            }
                            result.Rows.Add(row);
                            if (errors.Count > 0)
                                result.Warnings.Add("ЗАГР " + row[0] + ", узел " + row[1] + ": " + string.Join("|", errors));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calls the getter named by the component through dynamic dispatch with node, load case
        /// and mode. On success the value is formatted with G17, so it round-trips exactly. Any
        /// exception is recorded as the component name plus the exception type name and gives an
        /// empty cell; an unknown method name also gives an empty cell but records no error.
        /// </summary>
        private static string GetModeShapeValue(
            object response,
            VibrationComponent component,
            int node,
            int loadCase,
            int mode,
            ICollection<string> errors)
        {
            try
            {
                dynamic target = response;
                double value;
                switch (component.ApiMethod)
                {
                    case "GetNodeX":
                        value = target.GetNodeX(node, loadCase, mode, 0);
                        break;
                    case "GetNodeY":
                        value = target.GetNodeY(node, loadCase, mode, 0);
                        break;
                    case "GetNodeZ":
                        value = target.GetNodeZ(node, loadCase, mode, 0);
                        break;
                    case "GetNodeUX":
                        value = target.GetNodeUX(node, loadCase, mode, 0);
                        break;
                    case "GetNodeUY":
                        value = target.GetNodeUY(node, loadCase, mode, 0);
                        break;
                    case "GetNodeUZ":
                        value = target.GetNodeUZ(node, loadCase, mode, 0);
                        break;
                    default:
                        return string.Empty;
                }
                return value.ToString("G17", CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                errors.Add(component.Name + "=" + exception.GetType().Name);
                return string.Empty;
            }
        }

        private static string FormatValue(IReadOnlyList<double> values, int index)
        {
            return index < values.Count
                ? values[index].ToString("G17", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Works with collections indexed from zero or from one: indices 0..count-1 are tried
        /// first, and any failure restarts the read over 1..count. The collection is released in
        /// the finally block whatever the outcome, so callers must not release or track it
        /// themselves.
        /// </summary>
        private static List<double> ReadDoubles(object valuesObject)
        {
            try
            {
                dynamic values = valuesObject;
                int count = Convert.ToInt32(values.Count, CultureInfo.InvariantCulture);
                if (count == 0)
                {
                    return new List<double>();
                }
                try
                {
                    return ReadDoubles(values, 0, count - 1);
                }
                catch
                {
                    return ReadDoubles(values, 1, count);
                }
            }
            finally
            {
                ReleaseComObject(valuesObject);
            }
        }

        private static List<double> ReadDoubles(dynamic values, int firstIndex, int lastIndex)
        {
            List<double> result = new();
            for (int index = firstIndex; index <= lastIndex; index++)
            {
                result.Add(Convert.ToDouble(values.Item[index], CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// Same zero-then-one indexing retry and release as ReadDoubles, but each item is converted
        /// to int.
        /// </summary>
        private static List<int> ReadLongs(object valuesObject)
        {
            try
            {
                dynamic values = valuesObject;
                int count = Convert.ToInt32(values.Count, CultureInfo.InvariantCulture);
                if (count == 0)
                {
                    return new List<int>();
                }
                try
                {
                    return ReadLongs(values, 0, count - 1);
                }
                catch
                {
                    return ReadLongs(values, 1, count);
                }
            }
            finally
            {
                ReleaseComObject(valuesObject);
            }
        }

        private static List<int> ReadLongs(dynamic values, int firstIndex, int lastIndex)
        {
            List<int> result = new();
            for (int index = firstIndex; index <= lastIndex; index++)
            {
                result.Add(Convert.ToInt32(values.Item[index], CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// Uses the same zero-then-one indexing retry. Here the collection and every item are
        /// registered with the caller's ComScope instead of being released right away, because the
        /// items are used after this method returns.
        /// </summary>
        private static List<object> ReadComItems(object valuesObject, ComScope comScope)
        {
            object valuesObjectHandle = comScope.Track(valuesObject);
            dynamic values = valuesObjectHandle;
            int count = Convert.ToInt32(values.Count, CultureInfo.InvariantCulture);
            try
            {
                return ReadComItems(values, 0, count - 1, comScope);
            }
            catch
            {
                return ReadComItems(values, 1, count, comScope);
            }
        }

        private static List<object> ReadComItems(
            dynamic values,
            int firstIndex,
            int lastIndex,
            ComScope comScope)
        {
            List<object> result = new();
            for (int index = firstIndex; index <= lastIndex; index++)
            {
                result.Add(comScope.Track(values.Item[index]));
            }
            return result;
        }

        /// <summary>
        /// The target array object is released right after AddFromString, whether or not the call
        /// succeeded.
        /// </summary>
        private static void FillArray(object targetObject, string values)
        {
            try
            {
                dynamic target = targetObject;
                target.AddFromString(values);
            }
            finally
            {
                ReleaseComObject(targetObject);
            }
        }

        /// <summary>
        /// Numbers are sorted ascending and joined with single spaces in invariant format.
        /// </summary>
        private static string ToLiraNumberList(IEnumerable<int> numbers)
        {
            return string.Join(" ", numbers.OrderBy(number => number).Select(FormatInt));
        }

        private static string FormatInt(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Non-COM and null values are ignored. FinalReleaseComObject drops every runtime reference
        /// to the object at once, so the wrapper must not be used afterwards.
        /// </summary>
        private static void ReleaseComObject(object? value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }

        /// <summary>
        /// Collects COM objects for a single using block and releases them in reverse order of
        /// registration on Dispose, so objects obtained later go first. Track returns its argument
        /// unchanged and ignores null.
        /// </summary>
        private sealed class ComScope : IDisposable
        {
            private readonly List<object> _objects = new();

            public T Track<T>(T value) where T : class
            {
                if (value != null) _objects.Add(value);
                return value;
            }

            public void Dispose()
            {
                for (int i = _objects.Count - 1; i >= 0; i--)
                {
                    ReleaseComObject(_objects[i]);
                }
            }
        }
    }
}
