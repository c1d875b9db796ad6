namespace CreateDirectShapes
{
    /// <summary>
    /// Источник данных окна импорта: схема ЛИРА (*.lir) или папка с файлами выгрузки.
    /// </summary>
    internal enum LiraImportDataSource
    {
        LiraScheme,
        Files
    }

    /// <summary>
    /// Кнопка, которой закрыто окно импорта.
    /// </summary>
    internal enum LiraImportWindowAction
    {
        /// <summary>
        /// Cancel is the zero value, so a default or unset action reads as cancelled.
        /// </summary>
        Cancel,
        Build,
        WriteResults,
        BeginAlign,
        BindNodes,
        DeleteElements,
        DeleteParameters
    }

    /// <summary>
    /// Кнопка, которой закрыто окно привязки к узлам.
    /// </summary>
    internal enum LiraNodeBindingWindowAction
    {
        /// <summary>
        /// Done is the zero value and is the default for this enum.
        /// </summary>
        Done,
        SelectFirstPoint,
        SelectSecondPoint
    }
}
