// Замена COM-интерфейсов ЛИРА-САПР (хост недоступен): виды входных таблиц документа.
namespace LiraAPI
{
    public enum LiraTableEnum
    {
        kLiraTable_Nodes_Coordinates,
        kLiraTable_Elements_TypeAndNodes,
        kLiraTable_Stiffnesses,
        kLiraTable_Elements_Stiffnesses,
        kLiraTable_Elements_DesignSectionsCount,
        kLiraTable_Bars_LocalAxes,
        kLiraTable_Plates_LocalAxes,
        kLiraTable_Bars_Offsets
    }
}
