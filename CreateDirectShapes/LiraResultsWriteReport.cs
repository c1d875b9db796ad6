/*
 * Accumulates the outcome of writing LIRA results to DirectShapes: counters for each kind of
 * extensible storage entity written, the optional CSV output, the source files, and a capped list
 * of warnings. Missing values are both counted and reported as warnings, while elements without
 * values are counted once per element id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    internal sealed class LiraResultsWriteReport
    {
        private const int WarningLimit = 20;
        private readonly List<string> _warnings = new List<string>();
        /// <summary>
        /// A set, so reporting the same element several times still counts it once in
        /// ElementsWithoutValues.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<long> _elementsWithoutValues = new System.Collections.Generic.HashSet<long>();
        private readonly System.Collections.Generic.List<string> _sourceFiles = new System.Collections.Generic.List<string>();

        public LiraResultsWriteReport(string modelPath, int directShapesFound)
        {
            ModelPath = modelPath;
            DirectShapesFound = directShapesFound;
        }

        public string ModelPath { get; }
        public int DirectShapesFound { get; }
        public int ReinforcementEntitiesWritten { get; set; }
        public int SectionEntitiesWritten { get; set; }
        public int ForceEntitiesWritten { get; set; }
        public int ForceExtremaEntitiesWritten { get; set; }
        public int RsuEntitiesWritten { get; set; }
        public int RsuExtremaEntitiesWritten { get; set; }
        public int RsnEntitiesWritten { get; set; }
        public int RsnExtremaEntitiesWritten { get; set; }
        /// <summary>
        /// Derived on each read as the sum of the eight separate counters, so it always agrees with
        /// them and has no setter.
        /// </summary>
        public int ExtensibleStorageEntitiesWritten
            => ReinforcementEntitiesWritten
             + SectionEntitiesWritten
             + ForceEntitiesWritten
             + ForceExtremaEntitiesWritten
             + RsuEntitiesWritten
             + RsuExtremaEntitiesWritten
             + RsnEntitiesWritten
             + RsnExtremaEntitiesWritten;
        public int ElementsWithoutValues => _elementsWithoutValues.Count;
        public int MissingValues { get; private set; }
        public string? CsvPath { get; set; }
        public int CsvRowCount { get; set; }
        public IReadOnlyList<string> SourceFiles => _sourceFiles;
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// MissingValues counts every call, even after the warning list has reached its limit and
        /// the message itself is discarded.
        /// </summary>
        public void AddMissing(string warning)
        {
            MissingValues++;
            AddWarning(warning);
        }

        public void AddElementWithoutValues(long elementId)
        {
            _elementsWithoutValues.Add(elementId);
        }

        public void AddSourceFile(string path)
        {
            // Blank paths are ignored, and paths differing only in case are treated as duplicates;
            // the order of first addition is kept.
            if (!string.IsNullOrWhiteSpace(path) && !_sourceFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                _sourceFiles.Add(path);
        }

        /// <summary>
        /// Warnings beyond the first twenty are dropped without being counted anywhere.
        /// </summary>
        public void AddWarning(string warning)
        {
            if (_warnings.Count < WarningLimit)
                _warnings.Add(warning);
        }
    }
}
