namespace CreateDirectShapes;

/// <summary>
/// Сохраняет выбранные пользователем параметры окна импорта до его закрытия.
/// </summary>
internal sealed class LiraImportWindowState
{
    /// <summary>Показывает, были ли параметры уже прочитаны из модели.</summary>
    public bool IsInitialized { get; set; }

    /// <summary>Последний активный источник данных ЛИРА-САПР.</summary>
    public LiraImportDataSource DataSource { get; set; }

    /// <summary>Путь с последним выбранным LIRA.SPDS из локального режима.</summary>
    public string? ModelPath { get; set; }

    /// <summary>Папка с последним открытым проектом из режима PFSERV.</summary>
    public string? FolderPath { get; set; }

    /// <summary>Текущая структурная модель выбранной папки.</summary>
    public LiraModelData? FolderModel { get; set; }

    /// <summary>Диапазон отметок файлового проекта.</summary>
    public LiraNodeElevationExtents? ModelExtents { get; set; }

    /// <summary>Диапазон отметок проекта в выбранной папке.</summary>
    public LiraNodeElevationExtents? FolderExtents { get; set; }

    /// <summary>Последнее значение нижней отметки диапазона.</summary>
    public string RangeBottomText { get; set; }

    /// <summary>Последнее значение верхней отметки диапазона.</summary>
    public string RangeTopText { get; set; }

    /// <summary>Состояние опции армирования стержней.</summary>
    public bool WriteBarReinforcement { get; set; }

    /// <summary>Состояние опции армирования пластин.</summary>
    public bool WritePlateReinforcement { get; set; }

    /// <summary>Состояние опции сечений.</summary>
    public bool WriteSections { get; set; }

    /// <summary>Состояние опции усилий.</summary>
    public bool WriteForces { get; set; }

    /// <summary>Состояние опции записи РСУ.</summary>
    public bool WriteRsu { get; set; }

    /// <summary>Состояние опции записи РСН.</summary>
    public bool WriteRsn { get; set; }
}
