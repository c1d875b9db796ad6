namespace DirectShapeResultText
{
    /// <summary>
    /// Семейство результата ЛИРА-САПР: усилия в стержнях или напряжения в пластинах.
    /// </summary>
    internal enum LiraResultFamily
    {
        BarForces,
        PlateStresses
    }

    /// <summary>
    /// Вид загружения, сохранённого CreateDirectShapes.
    /// </summary>
    internal enum LiraLoadCaseKind
    {
        Ordinary
    }

    /// <summary>
    /// Режим экстремума: совпадает с именами Maximum/Minimum/AbsoluteMaximum в хранилище РСН max/min.
    /// </summary>
    internal enum LiraLoadCaseExtremumMode
    {
        Maximum,
        Minimum,
        AbsoluteMaximum
    }

    /// <summary>
    /// Семейство сочетаний: РСН или РСУ.
    /// </summary>
    internal enum LiraCombinationFamily
    {
        Rsn,
        Rsu
    }

    /// <summary>
    /// Где лежат значения сочетания: строки сочетаний или готовые экстремумы.
    /// </summary>
    internal enum LiraCombinationStorage
    {
        Values,
        Extrema
    }
}
