/*
 * Saves and restores the reinforcement scale as JSON under the user's application data folder: one
 * file holds the viewer's last scale, and another is a shared file in a separate folder. CreateDto
 * flattens the rows into a ScaleDto, and Write and Read move it through
 * DataContractJsonSerializer. Apply validates a loaded DTO before replacing the target collection.
 * Loading and saving the last scale swallow errors, while saving the shared file lets them reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Media;

namespace LiraResultsViewer
{
    internal sealed class ScaleStateService
    {
        private static readonly string ViewerDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data",
            "LiraResultsViewer");

        private static readonly string PathReinforcementDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data",
            "LIRA_PathReinf");

        public static readonly string LastScaleFile = Path.Combine(ViewerDirectory, "ScaleResultsViewer.json");
        public static readonly string SharedScaleFile = Path.Combine(PathReinforcementDirectory, "ScaleForResult.json");

        /// <summary>
        /// Returns false when the file is missing, unreadable or fails validation. Apply checks
        /// everything before clearing, so the target stays unchanged in those cases.
        /// </summary>
        public bool TryLoadLast(ObservableCollection<ScaleRow> target)
        {
            if (!File.Exists(LastScaleFile))
                return false;

            try
            {
                Apply(target, Read(LastScaleFile));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A scale with no ordinary row that has terms is not worth keeping, so the stored file is
        /// deleted instead of overwritten.
        /// </summary>
        public void SaveLast(ObservableCollection<ScaleRow> scale)
        {
            try
            {
                bool hasUsefulRows = scale.Any(row => !row.IsOverflow && row.Terms.Count > 0);
                if (!hasUsefulRows)
                {
                    if (File.Exists(LastScaleFile))
                        File.Delete(LastScaleFile);
                    return;
                }

                Directory.CreateDirectory(ViewerDirectory);
                Write(LastScaleFile, CreateDto(scale));
            }
            catch
            {
                // A persistence failure must not break the viewer.
            }
        }

        /// <summary>
        /// Unlike SaveLast, failures here propagate to the caller.
        /// </summary>
        public void SaveShared(ObservableCollection<ScaleRow> scale)
        {
            Directory.CreateDirectory(PathReinforcementDirectory);
            Write(SharedScaleFile, CreateDto(scale));
        }

        public static ScaleDto Read(string fileName)
        {
            var serializer = new DataContractJsonSerializer(typeof(ScaleDto));
            // FileShare.Read lets other readers open the file at the same time.
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            return (ScaleDto)serializer.ReadObject(stream);
        }

        public static void Write(string fileName, ScaleDto dto)
        {
            var serializer = new DataContractJsonSerializer(typeof(ScaleDto));
            // FileMode.Create truncates an existing file, and FileShare.None blocks other access
            // while writing.
            using var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
            serializer.WriteObject(stream, dto);
        }

        /// <summary>
        /// Overflow rows are written with no terms and an Area of -1, so their terms are never
        /// persisted. Ordinary rows store their terms, their full ARGB colour and the computed
        /// AreaSum.
        /// </summary>
        public static ScaleDto CreateDto(IEnumerable<ScaleRow> scale)
        {
            return new ScaleDto
            {
                Rows = scale.Select(row => new ScaleRowDto
                {
                    Terms = row.IsOverflow
                        ? new List<ScaleTermDto>()
                        : row.Terms.Select(term => new ScaleTermDto { S = term.S, D = term.D }).ToList(),
                    A = row.Color.A,
                    R = row.Color.R,
                    G = row.Color.G,
                    B = row.Color.B,
                    Area = row.IsOverflow ? -1.0 : row.AreaSum,
                    IsOverflow = row.IsOverflow
                }).ToList()
            };
        }

        /// <summary>
        /// Builds every row first and touches target only after all checks pass. Ordinary rows keep
        /// their file order, and the overflow row is always appended last, wherever it appeared in
        /// the file. A black overflow row is added when the file has none.
        /// </summary>
        public static void Apply(ObservableCollection<ScaleRow> target, ScaleDto dto)
        {
            if (dto?.Rows == null || dto.Rows.Count == 0)
                throw new InvalidDataException("Файл не содержит строк шкалы.");

            var usefulRows = new List<ScaleRow>();
            ScaleRow? overflowRow = null;

            foreach (ScaleRowDto rowDto in dto.Rows)
            {
                if (rowDto == null)
                    throw new InvalidDataException("Файл содержит пустую строку шкалы.");

                var row = new ScaleRow
                {
                    IsOverflow = rowDto.IsOverflow,
                    Color = System.Windows.Media.Color.FromArgb(rowDto.A, rowDto.R, rowDto.G, rowDto.B)
                };

                // Only one overflow row is allowed, and any terms it has in the file are ignored.
                if (rowDto.IsOverflow)
                {
                    if (overflowRow != null)
                        throw new InvalidDataException("Файл содержит несколько хвостовых строк.");
                    overflowRow = row;
                }
                else
                {
                    if (rowDto.Terms == null || rowDto.Terms.Count == 0)
                        throw new InvalidDataException("Обычная строка шкалы не содержит армирования.");

                    foreach (ScaleTermDto termDto in rowDto.Terms)
                    {
                        if (termDto == null || termDto.S <= 0 || termDto.D <= 0)
                            throw new InvalidDataException("Шаг и диаметр армирования должны быть положительными.");
                        row.Terms.Add(new ScaleTerm { S = termDto.S, D = termDto.D });
                    }
                    usefulRows.Add(row);
                }

                // Raises notifications for the computed text and area now that the terms and the
                // flag are set.
                row.RefreshComputed();
            }

            if (usefulRows.Count == 0)
                throw new InvalidDataException("Файл не содержит обычных строк шкалы.");

            target.Clear();
            foreach (ScaleRow row in usefulRows)
                target.Add(row);

            target.Add(overflowRow ?? new ScaleRow
            {
                IsOverflow = true,
                Color = System.Windows.Media.Colors.Black
            });
        }
    }
}
