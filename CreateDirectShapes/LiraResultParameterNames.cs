/*
 * Holds the parameter names under which results are stored. PlateReinforcementValues is read by
 * index from the folder reader's GetPlateParameterName, so its order must match that method's key
 * list.
 */
namespace CreateDirectShapes;

internal static class LiraResultParameterNames
{
    public const string BarReinforcement = "Lira.Арматура в стержнях";
    public const string PlateReinforcement = "Lira.Арматура в пластинах";
    public const string Sections = "Lira.Сечения";
    public const string Forces = "Lira.Усилия";
    public const string ForceExtrema = "Lira.Усилия max/min";
    public const string Rsu = "Lira.РСУ";
    public const string RsuExtrema = "Lira.РСУ max/min";
    public const string Rsn = "Lira.РСН";
    public const string RsnExtrema = "Lira.РСН max/min";
    public const string LoadCases = "Lira.Загружения";

    /// <summary>
    /// Twelve entries, with the "Полная" and "Прочность" pair for each reinforcement component in
    /// turn.
    /// </summary>
    public static readonly string[] PlateReinforcementValues =
    {
        "Lira.AS1.Полная", "Lira.AS1.Прочность",
        "Lira.AS2.Полная", "Lira.AS2.Прочность",
        "Lira.AS3.Полная", "Lira.AS3.Прочность",
        "Lira.AS4.Полная", "Lira.AS4.Прочность",
        "Lira.ASW1.Полная", "Lira.ASW1.Прочность",
        "Lira.ASW2.Полная", "Lira.ASW2.Прочность"
    };
}
