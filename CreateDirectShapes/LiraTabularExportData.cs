using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    /// <summary>
    /// Таблица результатов ЛИРА для выгрузки: заголовок, строки ячеек и предупреждения чтения.
    /// </summary>
    internal sealed class LiraTabularExportData
    {
        public LiraTabularExportData(IEnumerable<string> columns)
        {
            // Columns are copied once, so later changes to the source sequence do not alter the
            // header.
            Columns = columns.ToArray();
        }

        public IReadOnlyList<string> Columns { get; }

        public List<IReadOnlyList<string>> Rows { get; } = new List<IReadOnlyList<string>>();

        public List<string> Warnings { get; } = new List<string>();
    }
}
