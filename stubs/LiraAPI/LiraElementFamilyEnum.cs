// Замена COM-интерфейсов ЛИРА-САПР (хост недоступен): семейство конечного элемента в ответах API результатов.
namespace Lira1C
{
    public enum LiraElementFamilyEnum
    {
        kLiraFamily_Undefined = 0,
        kLiraFamily_Bar = 1,
        kLiraFamily_Plate = 2
    }
}
