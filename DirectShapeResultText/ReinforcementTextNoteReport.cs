namespace DirectShapeResultText
{
    /// <summary>
    /// Результат синхронизации арматурных TextNote.
    /// </summary>
    internal sealed class ReinforcementTextNoteReport
    {
        /// <summary>
        /// Создаёт начальный отчёт синхронизации TextNote.
        /// </summary>
        /// <param name="valueName">Название выбранного значения результата.</param>
        /// <param name="textTypeName">Название типоразмера текста.</param>
        /// <param name="visibleDirectShapes">Количество видимых DirectShape на виде до обработки.</param>
        public ReinforcementTextNoteReport(string valueName, string textTypeName, int visibleDirectShapes)
        {
            // Only the values known before processing are set here. Every counter starts at zero
            // and SynchronizationSkipped at false, so the caller fills them in while
            // synchronizing.
            ValueName = valueName;
            TextTypeName = textTypeName;
            // This is a snapshot taken before processing and is read-only, so later skips or
            // removals never change it.
            VisibleDirectShapes = visibleDirectShapes;
        }

        /// <summary>
        /// Получает название выбранного значения результата.
        /// </summary>
        public string ValueName { get; }

        /// <summary>
        /// Получает название типоразмера текста.
        /// </summary>
        public string TextTypeName { get; }

        /// <summary>
        /// Получает количество видимых DirectShape на виде до обработки.
        /// </summary>
        public int VisibleDirectShapes { get; }

        /// <summary>
        /// Получает или задаёт количество DirectShape с найденным результатом.
        /// </summary>
        public int DirectShapesWithValue { get; set; }

        /// <summary>
        /// Получает или задаёт количество DirectShape без выбранного значения результата.
        /// </summary>
        public int SkippedWithoutValue { get; set; }

        /// <summary>
        /// Получает или задаёт количество DirectShape, не параллельных плоскости текущего вида.
        /// </summary>
        public int SkippedNotParallel { get; set; }

        /// <summary>
        /// Получает или задаёт количество DirectShape без корректной точки в текущем виде.
        /// </summary>
        public int SkippedWithoutGeometry { get; set; }

        /// <summary>
        /// Получает или задаёт количество созданных TextNote.
        /// </summary>
        public int Created { get; set; }

        /// <summary>
        /// Получает или задаёт количество обновлённых TextNote.
        /// </summary>
        public int Updated { get; set; }

        /// <summary>
        /// Получает или задаёт количество удалённых устаревших TextNote.
        /// </summary>
        public int Removed { get; set; }

        /// <summary>
        /// Получает или задаёт признак пропуска синхронизации из-за отсутствия подходящих подписей.
        /// </summary>
        public bool SynchronizationSkipped { get; set; }
    }
}
